/*
 * Stack sizes by level, levels from ranks, spray paint matching, and the drying rack and mixer
 * capacities built on them.
 */
using HellishStacks.Core;
using Xunit;

public class HellishStacksTests
{
    [Fact]
    public void StackGrowsPerLevelUpToTheCap()
    {
        // The default rules give 10 at level 1 and 18 at level 5, so each level past the first
        // adds 2. A negative level gets the level-1 size, and int.MaxValue stops at HardMaxStack
        // instead of overflowing.
        var rules = new StackRules();
        Assert.Equal(10, rules.LimitForLevel(1));
        Assert.Equal(18, rules.LimitForLevel(5));
        Assert.Equal(10, rules.LimitForLevel(-4));
        // For an item that is not spray paint, its own size (7) is ignored and the level alone
        // decides.
        Assert.Equal(18, rules.TargetFor(false, 7, 5));
        Assert.Equal(15, new StackRules { MaxStack = 15 }.LimitForLevel(100));
        Assert.Equal(StackRules.HardMaxStack, rules.LimitForLevel(int.MaxValue));
    }

    [Fact]
    public void SprayPaintKeepsItsOwnSize()
    {
        var rules = new StackRules();
        // Spray paint keeps the size it brings, whatever the level, but a size of 0 is raised to
        // 1.
        Assert.Equal(7, rules.TargetFor(true, 7, 50));
        Assert.Equal(1, rules.TargetFor(true, 0, 50));
    }

    [Fact]
    public void SanitizeClampsEveryField()
    {
        // Sanitize lifts a zero base and a zero cap to 1 and a negative step to 0. A cap below the
        // base is raised to the base, as 40 over 5 shows.
        StackRules sane = new StackRules { BaseStack = 0, StackPerLevel = -5, MaxStack = 0 }.Sanitize();
        Assert.Equal(1, sane.BaseStack);
        Assert.Equal(0, sane.StackPerLevel);
        Assert.Equal(1, sane.MaxStack);
        Assert.Equal(40, new StackRules { BaseStack = 40, MaxStack = 5 }.Sanitize().MaxStack);
    }

    [Fact]
    public void LevelsComeFromRankAndTier()
    {
        // Rank indexes below zero count as level 1, and very large ranks stop at MaxLevel.
        Assert.Equal(1, StackRules.LevelFromRankIndex(0));
        Assert.Equal(1, StackRules.LevelFromRankIndex(-3));
        Assert.Equal(StackRules.MaxLevel, StackRules.LevelFromRankIndex(StackRules.MaxLevel));
        Assert.Equal(7, StackRules.LevelFromRankAndTier(1, 2, 5));
        Assert.Equal(1, StackRules.LevelFromRankAndTier(-1, 0, 0));
        Assert.Equal(StackRules.MaxLevel, StackRules.LevelFromRankAndTier(int.MaxValue, 5, 5));
    }

    [Fact]
    public void SprayPaintIsFoundByIdOrName()
    {
        // A match on either the id or the name is enough, after NormalizeKey strips spaces,
        // punctuation and case. "paint" and "spray" held apart do not match.
        Assert.True(StackRules.IsSprayPaint("Spray-Paint", "Can"));
        Assert.True(StackRules.IsSprayPaint(null, "spray paint"));
        Assert.False(StackRules.IsSprayPaint("paint", "spray"));
        Assert.Equal("spraypaint", StackRules.NormalizeKey(" Spray Paint! "));
        Assert.Equal("", StackRules.NormalizeKey("--"));
    }

    [Fact]
    public void DryingRackNeverDropsBelowWhatIsInUse()
    {
        var rules = new StackRules();
        // With no rules the rack reports 0. A capacity already in use (25) is kept above the
        // level's 18, and SafeCapacity never goes below 1.
        Assert.Equal(18, DryingRackRules.CapacityFor(5, rules));
        Assert.Equal(25, DryingRackRules.CapacityFor(1, rules, 25));
        Assert.Equal(0, DryingRackRules.CapacityFor(5, null));
        Assert.Equal(1, DryingRackRules.SafeCapacity(0, -3));
    }

    [Fact]
    public void MixerTakesTheLargerCapacity()
    {
        // The mixer takes the larger of its two inputs, with a floor of 1.
        Assert.Equal(20, MixerRules.CapacityFor(20, 10));
        Assert.Equal(18, MixerRules.CapacityFor(5, 18));
        Assert.Equal(1, MixerRules.CapacityFor(0, -2));
    }
}
