/*
 * Computes stack limits that grow with level: BaseStack at level 1, plus StackPerLevel for each
 * level above, capped by MaxStack. Each calculation runs on a sanitized copy, so the public fields
 * may hold any values. Spray paint, found by comparing normalized ids and names, keeps its
 * original stack size instead. The static helpers turn a rank index, or a rank and tier, into a
 * 1-based level.
 */
using System;

namespace HellishStacks.Core;

public sealed class StackRules
{
    public const int HardMaxStack = 9999;
    public const int MaxLevel = 1_000_000;
    public const string SprayPaintId = "spraypaint";

    public int BaseStack = 10;

    public int StackPerLevel = 2;

    public int MaxStack = HardMaxStack;

    /// <summary>
    /// MaxStack is clamped to at least the clamped BaseStack, so the cap never falls below the
    /// base.
    /// </summary>
    public StackRules Sanitize() => new StackRules
    {
        BaseStack = Clamp(BaseStack, 1, HardMaxStack),
        StackPerLevel = Clamp(StackPerLevel, 0, 1000),
        MaxStack = Clamp(MaxStack, Clamp(BaseStack, 1, HardMaxStack), HardMaxStack),
    };

    public int TargetFor(bool sprayPaint, int original, int level)
    {
        // Spray paint keeps its original size, floored at 1, and the level is ignored.
        if (sprayPaint) return Math.Max(1, original);
        return LimitForLevel(level);
    }

    public int LimitForLevel(int level)
    {
        var sane = Sanitize();
        if (level < 1) level = 1;
        else if (level > MaxLevel) level = MaxLevel;

        // Example with defaults (10, 2, cap 9999): level 1 gives 10, and level 5 gives 18. The
        // multiply is done in long.
        long raw = sane.BaseStack + (long)(level - 1) * sane.StackPerLevel;
        if (raw > sane.MaxStack) raw = sane.MaxStack;
        return (int)raw;
    }

    /// <summary>
    /// Converts a 0-based rank index to a 1-based level. Clamps to the same MaxLevel ceiling.
    /// </summary>
    public static int LevelFromRankIndex(int rankIndex)
    {
        if (rankIndex < 0) rankIndex = 0;
        if (rankIndex >= MaxLevel) return MaxLevel;
        // Index 0 maps to level 1.
        return rankIndex + 1;
    }

    public static int LevelFromRankAndTier(int rankIndex, int tier, int tiersPerRank)
    {
        if (rankIndex < 0) rankIndex = 0;
        if (tier < 1) tier = 1;
        if (tiersPerRank < 1) tiersPerRank = 1;

        // Example: rankIndex 1, tier 2 and tiersPerRank 5 give level 7, kept within 1..MaxLevel.
        long raw = (long)rankIndex * tiersPerRank + tier;
        if (raw < 1) return 1;
        if (raw > MaxLevel) return MaxLevel;
        return (int)raw;
    }

    // Matches spray paint by its id, with the display name as a fallback.
    public static bool IsSprayPaint(string id, string name)
    {
        if (NormalizeKey(id) == SprayPaintId) return true;
        return NormalizeKey(name) == SprayPaintId;
    }

    public static string NormalizeKey(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        var pool = new char[value.Length];
        int n = 0;
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            // Only letters and digits survive, lowercased invariantly, so "Spray-Paint" and "Spray
            // Paint" both become "spraypaint".
            if (char.IsLetterOrDigit(c)) pool[n++] = char.ToLowerInvariant(c);
        }
        return n == 0 ? "" : new string(pool, 0, n);
    }

    static int Clamp(int value, int min, int max)
    {
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }
}
