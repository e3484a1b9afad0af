/*
 * Enumerations shared by the rival logic and its text: customer archetypes, effect, encounter,
 * event, grudge, resolution, scar and vendetta kinds, rival status, officer incidents and JSON
 * node kinds. The text builder switches on several of these, and members it does not list fall
 * into each switch's default line.
 */
namespace Schedule1Opps.Core
{
    public enum Archetype
    {
        Connoisseur,
        Fiend,
        Ghost,
        Whale,
        Newcomer,
        Veteran,
        Badge
    }

    public enum EffectKind
    {
        Cash,
        Relationship,
        Rumor,
        SetRelationship,
        Notify
    }

    public enum EncounterKind
    {
        Demand,
        Ultimatum,
        Shakedown,
        ReturnFromDeath,
        BloodPact,
        TruceOffer
    }

    public enum EngineEventKind
    {
        OppBorn,
        Escalation,
        PactFormed,
        EncounterReady,
        Returned,
        Turned,
        Retired,
        Resolved,
        Warning,
        ScarGained,
        Robbery,
        GoodDeal
    }

    public enum GrudgeKind
    {
        Shortchanged,
        CutProduct,
        Gouged,
        Stiffed,
        Neglected,
        Humiliated,
        Betrayed,
        Robbed,
        DefiedOfficer,
        Bribed
    }

    public enum JsonKind { Null, Bool, Number, String, Array, Object }

    public enum OfficerIncident
    {
        Assaulted,
        Killed,
        BribeTaken,
        BribeRefused
    }

    /// <summary>
    /// Watching is listed first, so an unset status reads as Watching.
    /// </summary>
    public enum OppStatus
    {
        Watching,
        Active,
        Cowed,
        Pacified,
        Turned,
        Dead,
        Retired
    }

    /// <summary>
    /// Ignore is listed first, so an unset ResolutionKind is Ignore, which the text builder labels
    /// "Ignored".
    /// </summary>
    public enum ResolutionKind
    {
        Ignore,
        PayTribute,
        Refuse,
        Threaten,
        Turn,
        CutLoose
    }

    public enum ScarKind
    {
        Scarred,
        MissingEar,
        BurnMark,
        IronJaw,
        LooseLips,
        Oathbreaker,
        TwiceBetrayed,
        Deathmarked
    }

    public enum VendettaKind
    {
        Shakedown,
        Whisper,
        Undercut,
        Sabotage,
        Obsession
    }
}
