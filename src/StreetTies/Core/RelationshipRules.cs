/*
 * Static rules for relationship values on a 0..MaxRelationship scale. They decide meeting gates,
 * when a stuck relationship may be nudged, how far past a requirement to push it, and how much
 * trust an order adds. Numeric results are clamped into range.
 */
namespace StreetTies.Core;

public static class RelationshipRules
{
    public const float MaxRelationship = 5f;

    public static float RawMeetingGate(float requirement, float max)
    {
        if (requirement <= 0f) return 0f;
        if (max <= 0f) return 0f;
        // A requirement of 1.5 or less is read as a fraction of max, and anything larger as an
        // absolute value. With max 5, both 0.6 and 3 give 3. The gate is then kept within 0..max.
        float gate = requirement <= 1.5f ? requirement * max : requirement;
        if (gate < 0f) gate = 0f;
        if (gate > max) gate = max;
        return gate;
    }

    /// <summary>
    /// True only when a positive requirement is not yet met and current is at or above
    /// neutralFloor.
    /// </summary>
    public static bool ShouldUnstick(float current, float requirement, float neutralFloor)
    {
        if (requirement <= 0f) return false;
        if (current >= requirement) return false;
        return current >= neutralFloor;
    }

    public static bool NeedsMeetingCushion(float current, float requirement, float margin, float neutralFloor)
    {
        if (requirement <= 0f) return false;
        if (current < neutralFloor) return false;
        // Uses MeetingTarget, so a value that already meets the requirement still needs a cushion
        // until it reaches requirement plus margin.
        return current < MeetingTarget(requirement, margin);
    }

    public static float MeetingTarget(float requirement, float margin)
    {
        if (requirement <= 0f) return 0f;
        if (margin < 0f) margin = 0f;
        // Example: requirement 3 with margin 0.5 gives 3.5. A negative margin counts as 0, and the
        // target never exceeds 5.
        float target = requirement + margin;
        if (target < requirement) target = requirement;
        if (target > MaxRelationship) target = MaxRelationship;
        return target;
    }

    public static float TrustAfterOrder(float current, float gain)
    {
        // A negative gain is ignored, so an order never lowers trust.
        if (gain < 0f) gain = 0f;
        float next = current + gain;
        if (next < 0f) next = 0f;
        if (next > MaxRelationship) next = MaxRelationship;
        return next;
    }

    public static string Percent(float normalized)
    {
        if (normalized < 0f) normalized = 0f;
        if (normalized > 1f) normalized = 1f;
        // Example: 0.456 becomes "46%".
        return (normalized * 100f).ToString("0") + "%";
    }
}
