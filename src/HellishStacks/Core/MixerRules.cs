/*
 * Picks a mixer capacity as the larger of the original capacity and the stack target, each floored
 * at 1. Original 20 with target 10 gives 20.
 */
using System;

namespace HellishStacks.Core;

/// <summary>
/// Mixer capacity helpers. The result is never below the original capacity.
/// </summary>
public static class MixerRules
{
    public static int CapacityFor(int original, int stackTarget)
    {
        int vanilla = original < 1 ? 1 : original;
        int target = stackTarget < 1 ? 1 : stackTarget;
        return Math.Max(vanilla, target);
    }
}
