/*
 * Turns a 0..1 relationship value into small haggling multipliers for Mick: each is 1 plus (or,
 * for anger, 1 minus) the clamped relationship times a configurable cap. ShouldAccept and
 * ShouldUpgradeRefusal compare a player's raise against a window built from AcceptMultiplier, and
 * BetterCounter lifts a counter-offer using CounterMultiplier. Every public method clamps its own
 * inputs and caps, so callers need not call Sanitize first. Out-of-range or NaN values never push
 * a multiplier outside 1..2, or 0..1 for anger.
 */
using System;

namespace StreetTies.Core;

/// <summary>
/// Pure math for Mick's deal negotiations. Higher relationship means a more forgiving Mick.
/// The bonuses are small and capped.
/// </summary>
public sealed class MickRules
{
    /// <summary>Maximum bonus applied to the player's offer at relationship 1.0.</summary>
    public float MaxOfferBonus = 0.25f;

    /// <summary>Maximum bonus when deciding to accept an offer.</summary>
    public float MaxAcceptBonus = 0.25f;

    /// <summary>Maximum bonus when softening a counter-offer ask.</summary>
    public float MaxCounterBonus = 0.15f;

    /// <summary>Maximum fraction of anger that's reduced (e.g. 0.5 = halved).</summary>
    public float MaxAngerReduction = 0.5f;

    /// <summary>
    /// Returns a new instance and leaves this one unchanged. Each cap lands in 0..1, and a NaN cap
    /// becomes 0.
    /// </summary>
    public MickRules Sanitize() => new MickRules
    {
        MaxOfferBonus = Clamp(MaxOfferBonus, 0f, 1f),
        MaxAcceptBonus = Clamp(MaxAcceptBonus, 0f, 1f),
        MaxCounterBonus = Clamp(MaxCounterBonus, 0f, 1f),
        MaxAngerReduction = Clamp(MaxAngerReduction, 0f, 1f),
    };

    /// <summary>
    /// Example: relationship 0.5 with MaxOfferBonus 0.25 gives 1 + 0.5 * 0.25 = 1.125. A
    /// relationship above 1 counts as 1.
    /// </summary>
    public float OfferMultiplier(float relationship01) => 1f + Clamp01(relationship01) * Clamp(MaxOfferBonus, 0f, 1f);
    public float AcceptMultiplier(float relationship01) => 1f + Clamp01(relationship01) * Clamp(MaxAcceptBonus, 0f, 1f);
    public float CounterMultiplier(float relationship01) => 1f + Clamp01(relationship01) * Clamp(MaxCounterBonus, 0f, 1f);
    /// <summary>
    /// Subtracts instead of adding: relationship 0.5 with MaxAngerReduction 0.5 gives 0.75, and the
    /// result stays in 0..1.
    /// </summary>
    public float AngerMultiplier(float relationship01) => 1f - Clamp01(relationship01) * Clamp(MaxAngerReduction, 0f, 1f);

    /// <summary>
    /// True when the player's offer is above the previous ask but within the
    /// relationship-scaled acceptance window.
    /// </summary>
    public bool ShouldAccept(float lastOffer, float playerOffer, float relationship01)
    {
        if (lastOffer <= 0f || playerOffer <= 0f) return false;
        // Only a real raise over the previous ask qualifies. An equal or lower offer, or any
        // non-positive amount, is never accepted.
        if (playerOffer <= lastOffer) return false;

        float target = lastOffer * AcceptMultiplier(relationship01);
        // Example: lastOffer 100 at relationship 1 with the default 0.25 cap gives a target of
        // 125, so offers above 100 up to 125.01 pass. The 0.01 is a fixed tolerance.
        return playerOffer <= target + 0.01f;
    }

    /// <summary>
    /// True when the player's offer falls inside a slightly wider forgiveness window
    /// than <see cref="ShouldAccept"/>.
    /// </summary>
    public bool ShouldUpgradeRefusal(float lastOffer, float playerOffer, float relationship01)
    {
        if (lastOffer <= 0f || playerOffer <= 0f) return false;
        if (playerOffer <= lastOffer) return false;

        // Adds 0.05 to the multiplier before scaling, so with the same numbers the window reaches
        // 130, or 130.01 with the tolerance.
        float target = lastOffer * (AcceptMultiplier(relationship01) + 0.05f);
        return playerOffer <= target + 0.01f;
    }

    /// <summary>
    /// Raises a counter-offer (within caps) relative to the last offer. The original
    /// counter remains untouched at the low end.
    /// </summary>
    public float BetterCounter(float lastOffer, float currentCounter, float relationship01)
    {
        if (lastOffer <= 0f) return currentCounter;

        float target = lastOffer * CounterMultiplier(relationship01);
        // Keeps the target at or above lastOffer.
        if (target < lastOffer) target = lastOffer;

        // Never lowers the existing counter. Example: lastOffer 100, relationship 1 and cap 0.15
        // give 115, so a counter of 110 becomes 115 while a counter of 120 stays 120.
        return Math.Max(currentCounter, target);
    }

    static float Clamp(float value, float min, float max)
    {
        // NaN goes to min, so a NaN relationship acts as 0 and a NaN cap gives no bonus.
        if (float.IsNaN(value)) return min;
        if (value < min) return min;
        if (value > max) return max;
        return value;
    }

    static float Clamp01(float value) => Clamp(value, 0f, 1f);
}
