/*
 * Computes an order-size limit that grows with level and is blended toward that growth by
 * relationship. RankCap finds a level's ceiling from BaseLimit plus PerLevel for each level above
 * 1, capped by MaxLimit. LimitFor then moves linearly from BaseLimit toward that ceiling as
 * relationship goes from 0 to 1. Both work on a sanitized copy, so the public fields may hold any
 * values. The static helpers turn a rank and tier into a level, a raw relationship into a 0..1
 * blend, and a limit and count into the room left.
 */
using System;

namespace StreetTies.Core;

/// <summary>
/// Pure math for how many items may be ordered at once, derived from rank level
/// and relationship.
/// </summary>
public sealed class OrderLimitRules
{
    /// <summary>
    /// VanillaLimit is the floor for BaseLimit, HardMaxLimit the ceiling for both BaseLimit and
    /// MaxLimit, and MaxLevel the highest level considered.
    /// </summary>
    public const int VanillaLimit = 10;
    public const int HardMaxLimit = 999;
    public const int MaxLevel = 1_000_000;

    public int BaseLimit = VanillaLimit;

    public int PerLevel = 2;

    public int MaxLimit = 200;

    /// <summary>
    /// MaxLimit is clamped to at least the clamped BaseLimit, so the cap can never fall below the
    /// base.
    /// </summary>
    public OrderLimitRules Sanitize() => new OrderLimitRules
    {
        BaseLimit = Clamp(BaseLimit, VanillaLimit, HardMaxLimit),
        PerLevel = Clamp(PerLevel, 0, 100),
        MaxLimit = Clamp(MaxLimit, Clamp(BaseLimit, VanillaLimit, HardMaxLimit), HardMaxLimit),
    };

    /// <summary>
    /// Maximum limit at the given level.
    /// </summary>
    public int RankCap(int level)
    {
        var sane = Sanitize();
        if (level < 1) level = 1;
        else if (level > MaxLevel) level = MaxLevel;

        // Example with defaults (base 10, 2 per level, max 200): level 1 gives 10 and level 50
        // gives 108. Level 200 gives 408, which is capped to 200. The multiply is done in long.
        long raw = sane.BaseLimit + (long)(level - 1) * sane.PerLevel;
        if (raw > sane.MaxLimit) raw = sane.MaxLimit;
        return (int)raw;
    }

    /// <summary>
    /// Effective limit, blended by relationship: 0.0 means the base limit,
    /// 1.0 means the rank cap. Linear in between. Always at least <see cref="VanillaLimit"/>.
    /// </summary>
    public int LimitFor(int level, float relationship01)
    {
        var sane = Sanitize();
        int cap = RankCap(level);
        // Happens at level 1 or when PerLevel is 0, which leaves no room to blend.
        if (cap <= sane.BaseLimit) return sane.BaseLimit;

        float r = Clamp01(relationship01);
        // Example: cap 108, base 10 and relationship 0.25 give 98 * 0.25 = 24.5. That rounds away
        // from zero to 25, for a limit of 35.
        int extra = (int)Math.Round((cap - sane.BaseLimit) * r, MidpointRounding.AwayFromZero);
        return Clamp(sane.BaseLimit + extra, sane.BaseLimit, cap);
    }

    /// <summary>
    /// Bridges a rank/tier ladder to a 1-based level for use with RankCap/LimitFor.
    /// </summary>
    public static int LevelFromRankAndTier(int rankIndex, int tier, int tiersPerRank)
    {
        if (rankIndex < 0) rankIndex = 0;
        if (tier < 1) tier = 1;
        if (tiersPerRank < 1) tiersPerRank = 1;

        // Example: rankIndex 2, tier 3 and tiersPerRank 5 give level 13. The result is kept in
        // 1..MaxLevel.
        long raw = (long)rankIndex * tiersPerRank + tier;
        if (raw < 1) return 1;
        if (raw > MaxLevel) return MaxLevel;
        return (int)raw;
    }

    /// <summary>
    /// Items that may still be added given the current count and limit. Always at least 0.
    /// </summary>
    public static int RemainingItems(int limit, int currentCount)
    {
        if (limit < 0) limit = 0;
        if (currentCount < 0) currentCount = 0;
        // Negative inputs count as 0, so the answer is never below 0.
        int remaining = limit - currentCount;
        return remaining > 0 ? remaining : 0;
    }

    /// <summary>
    /// Normalizes a relationship value into a 0..1 blend value for LimitFor.
    /// </summary>
    public static float NormalizeRelationship(float delta, float max)
    {
        // A non-positive max yields 0 rather than dividing. Otherwise delta 2.5 over max 5 gives
        // 0.5.
        if (max <= 0f) return 0f;
        return Clamp01(delta / max);
    }

    static int Clamp(int value, int min, int max)
    {
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    static float Clamp01(float value)
    {
        if (float.IsNaN(value)) return 0f;
        if (value < 0f) return 0f;
        if (value > 1f) return 1f;
        return value;
    }
}
