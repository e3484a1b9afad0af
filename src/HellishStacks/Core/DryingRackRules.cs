/*
 * Turns a level into a drying rack capacity. It asks StackRules for the level's stack limit, then
 * keeps the result at least as high as the items already in use.
 */
using System;

namespace HellishStacks.Core;

/// <summary>
/// Drying rack capacity helpers, pure-rule and engine-free.
/// SafeCapacity raises the cap only when more items are in use than the rule allows.
/// </summary>
public static class DryingRackRules
{
    public static int CapacityFor(int level, StackRules rules)
    {
        return CapacityFor(level, rules, 0);
    }

    public static int CapacityFor(int level, StackRules rules, int inUse)
    {
        // Null rules give 0, which bypasses SafeCapacity's floor of 1.
        if (rules == null) return 0;
        int target = rules.LimitForLevel(level);
        return SafeCapacity(target, inUse);
    }

    public static int SafeCapacity(int target, int inUse)
    {
        if (target < 1) target = 1;
        if (inUse < 0) inUse = 0;
        // Example: target 20 with 25 in use gives 25, and target 0 with none in use gives 1.
        return Math.Max(target, inUse);
    }
}
