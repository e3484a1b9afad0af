/*
 * Mick's haggling, the order size limit, the relationship gates, and the stack curve read from a
 * real preferences file.
 */
using System;
using System.IO;
using StreetTies.Core;
using Xunit;

public class StreetTiesTests
{
    [Fact]
    public void MickForgivesMoreAtABetterRelationship()
    {
        var mick = new MickRules();
        // At half relationship the offer multiplier is 1.125 and the anger multiplier 0.75; a NaN
        // relationship leaves the counter multiplier at 1.
        Assert.Equal(1.125f, mick.OfferMultiplier(0.5f));
        Assert.Equal(0.75f, mick.AngerMultiplier(0.5f));
        Assert.Equal(1f, mick.CounterMultiplier(float.NaN));
        // At full relationship a second argument up to 25 percent above the first is accepted, 126
        // is not, and nothing is accepted at zero relationship or when the two are equal.
        Assert.True(mick.ShouldAccept(100f, 125f, 1f));
        Assert.False(mick.ShouldAccept(100f, 126f, 1f));
        Assert.False(mick.ShouldAccept(100f, 110f, 0f));
        Assert.False(mick.ShouldAccept(100f, 100f, 1f));
        // Refusal upgrades allow up to 30 percent over at full relationship and never happen when
        // the first argument is 0.
        Assert.True(mick.ShouldUpgradeRefusal(100f, 130f, 1f));
        Assert.False(mick.ShouldUpgradeRefusal(100f, 131f, 1f));
        Assert.False(mick.ShouldUpgradeRefusal(0f, 131f, 1f));
        // 115 is 100 raised by 15 percent and beats 110; against 120 the second argument is kept,
        // and with a first argument of 0 the second is returned.
        Assert.Equal(115f, mick.BetterCounter(100f, 110f, 1f));
        Assert.Equal(120f, mick.BetterCounter(100f, 120f, 1f));
        Assert.Equal(50f, mick.BetterCounter(0f, 50f, 1f));
    }

    [Fact]
    public void MickSanitizeKeepsCapsWithinOne()
    {
        // Sanitize bounds each cap to 0..1, turning NaN into 0.
        MickRules sane = new MickRules { MaxOfferBonus = float.NaN, MaxAcceptBonus = 5f, MaxCounterBonus = -1f, MaxAngerReduction = 0.3f }.Sanitize();
        Assert.Equal(0f, sane.MaxOfferBonus);
        Assert.Equal(1f, sane.MaxAcceptBonus);
        Assert.Equal(0f, sane.MaxCounterBonus);
        Assert.Equal(0.3f, sane.MaxAngerReduction);
        // Sanitize is not called here, yet the expected 2 equals 1 plus a bonus of 1, the same cap
        // Sanitize applies.
        Assert.Equal(2f, new MickRules { MaxOfferBonus = 9f }.OfferMultiplier(3f));
    }

    [Fact]
    public void OrderLimitGrowsWithLevelAndRelationship()
    {
        var rules = new OrderLimitRules();
        // The rank cap passes 200 through but lifts 0 to 10.
        Assert.Equal(108, rules.RankCap(50));
        Assert.Equal(200, rules.RankCap(200));
        Assert.Equal(10, rules.RankCap(0));
        Assert.Equal(35, rules.LimitFor(50, 0.25f));
        Assert.Equal(10, rules.LimitFor(1, 1f));
        // Even settings asking for a maximum of 1 yield 10, so 10 is a floor the settings cannot
        // lower.
        Assert.Equal(10, new OrderLimitRules { BaseLimit = 3, PerLevel = 500, MaxLimit = 1 }.LimitFor(1, 1f));
        // 2 times 5 plus 3 gives 13; negative inputs are lifted to 1.
        Assert.Equal(13, OrderLimitRules.LevelFromRankAndTier(2, 3, 5));
        Assert.Equal(1, OrderLimitRules.LevelFromRankAndTier(-2, -2, 0));
        // Remaining items stop at 0 rather than going negative.
        Assert.Equal(6, OrderLimitRules.RemainingItems(10, 4));
        Assert.Equal(0, OrderLimitRules.RemainingItems(3, 5));
        // The ratio is kept within 0..1, and a zero maximum gives 0 instead of dividing by zero.
        Assert.Equal(0.5f, OrderLimitRules.NormalizeRelationship(2.5f, 5f));
        Assert.Equal(0f, OrderLimitRules.NormalizeRelationship(1f, 0f));
        Assert.Equal(1f, OrderLimitRules.NormalizeRelationship(9f, 5f));
    }

    [Fact]
    public void RelationshipGatesAndTrust()
    {
        // Values up to 1 are scaled by the maximum (0.6 times 5 is 3), larger ones are taken as
        // they are and capped at the maximum, and 0 stays 0.
        Assert.Equal(3f, RelationshipRules.RawMeetingGate(0.6f, 5f));
        Assert.Equal(3f, RelationshipRules.RawMeetingGate(3f, 5f));
        Assert.Equal(5f, RelationshipRules.RawMeetingGate(9f, 5f));
        Assert.Equal(0f, RelationshipRules.RawMeetingGate(0f, 5f));
        // Unsticking is expected only between the third and second arguments, excluding the second
        // itself.
        Assert.True(RelationshipRules.ShouldUnstick(2f, 3f, 1f));
        Assert.False(RelationshipRules.ShouldUnstick(0.5f, 3f, 1f));
        Assert.False(RelationshipRules.ShouldUnstick(3f, 3f, 1f));
        // A cushion is needed just above the gate, but not at gate plus cushion (3.5) or below the
        // third argument.
        Assert.True(RelationshipRules.NeedsMeetingCushion(3.2f, 3f, 0.5f, 1f));
        Assert.False(RelationshipRules.NeedsMeetingCushion(3.5f, 3f, 0.5f, 1f));
        Assert.False(RelationshipRules.NeedsMeetingCushion(0.5f, 3f, 0.5f, 1f));
        // A negative cushion counts as 0 and the target is capped at 5.
        Assert.Equal(3.5f, RelationshipRules.MeetingTarget(3f, 0.5f));
        Assert.Equal(3f, RelationshipRules.MeetingTarget(3f, -1f));
        Assert.Equal(5f, RelationshipRules.MeetingTarget(4.8f, 1f));
        // Trust is capped at 5 and a negative change leaves it unchanged.
        Assert.Equal(5f, RelationshipRules.TrustAfterOrder(4.9f, 0.5f));
        Assert.Equal(2f, RelationshipRules.TrustAfterOrder(2f, -1f));
        // 45.6 rounds to 46, and values above 1 show as 100%.
        Assert.Equal("46%", RelationshipRules.Percent(0.456f));
        Assert.Equal("100%", RelationshipRules.Percent(3f));
    }

    [Fact]
    public void StackCurveIsReadFromThePreferencesFile()
    {
        // A unique temporary root keeps runs apart; the file is placed where FindDefaultPath looks
        // relative to the current directory.
        string root = Path.Combine(Path.GetTempPath(), "streetties-" + Guid.NewGuid().ToString("N"));
        string path = Path.Combine(root, "UserData", "MelonPreferences.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The [Other] section's value, the comment, the blank line and the unparsable "lots" are
        // all ignored, while the lower-case section and key names still match and the later valid
        // value wins.
        File.WriteAllLines(path, new[] { "[Other]", "BaseStack = 99", "", "[hellishstacks]", "  # comment", "basestack = 12", "StackPerLevel = lots", "StackPerLevel = 3" });
        string before = Directory.GetCurrentDirectory();
        try
        {
            // The current directory is process-wide, so it is restored in finally.
            Directory.SetCurrentDirectory(root);
            string found = StackCurveConfig.FindDefaultPath();
            Assert.Equal(Path.GetFullPath(path), Path.GetFullPath(found));
            Assert.True(StackCurveConfig.TryRead(found, out int baseStack, out int perLevel));
            Assert.Equal(12, baseStack);
            Assert.Equal(3, perLevel);
        }
        finally
        {
            // The directory must be restored before deleting root, since Windows refuses to delete
            // a directory that is current.
            Directory.SetCurrentDirectory(before);
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void MissingOrEmptyPreferencesGiveDefaults()
    {
        // A missing file reads as false but still sets both outputs to their defaults.
        Assert.False(StackCurveConfig.TryRead(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), out int baseStack, out int perLevel));
        Assert.Equal(StackCurveConfig.DefaultBase, baseStack);
        Assert.Equal(StackCurveConfig.DefaultPerLevel, perLevel);
        // A line without a key or without "=" supplies no value, so the parse fails.
        Assert.False(StackCurveConfig.TryParse(new[] { "[HellishStacks]", "=5", "BaseStack" }, "HellishStacks", out baseStack, out _));
        // A header missing its closing bracket opens no section.
        Assert.False(StackCurveConfig.TryParse(new[] { "[HellishStacks", "BaseStack=5" }, "HellishStacks", out _, out _));
        // Spaces inside the brackets are trimmed, and one found key is enough for true, with the
        // other output left at its default.
        Assert.True(StackCurveConfig.TryParse(new[] { "[ HellishStacks ]", "StackPerLevel=4" }, "HellishStacks", out baseStack, out perLevel));
        Assert.Equal(StackCurveConfig.DefaultBase, baseStack);
        Assert.Equal(4, perLevel);
        // Null input fails without throwing.
        Assert.False(StackCurveConfig.TryParse(null, "HellishStacks", out _, out _));
    }
}
