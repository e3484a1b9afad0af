/*
 * Every tuning setting the engine reads: grudge severities and thresholds, timers in game days,
 * tribute, bribe and threat figures, relationship effects as 0..1 fractions, pact rules and list
 * limits. The public fields may hold any values; Sanitize returns a clamped copy, and the engine
 * works only from that copy. The defaults let every part of the game come round within a few
 * weeks: a couple of bad deals give birth to an opp, who visits a few days later.
 */
using System;

namespace Schedule1Opps.Core
{
    public sealed class BalanceConfig
    {
        // ----- Grudges -----
        /// <summary>Grudge score at which a watcher becomes a rank I opp.</summary>
        public float OppThreshold = 50f;
        /// <summary>Cap on the sum of a record's grudges.</summary>
        public float GrudgeCap = 100f;
        /// <summary>Cap on any single grudge, as SaveCodec clamps on load.</summary>
        public float MaxGrudgeSeverity = 100f;
        public float GrudgeDecayPerDay = 1.5f;
        public float RelationshipDropTolerance = 0.03f;
        public float GougeSeverity = 25f;
        public float NeglectSeverity = 20f;
        /// <summary>A cancelled deal, before the weekly-spend factor of 0.7 to 1.7.</summary>
        public float StiffedSeverity = 30f;
        /// <summary>Quantity match below this is short weight.</summary>
        public float ShortchangeTolerance = 0.9f;
        /// <summary>Severity of a 100% shortfall; smaller ones scale down.</summary>
        public float ShortchangeSeverity = 60f;
        /// <summary>Severity per quality grade below the one ordered.</summary>
        public float QualitySeverity = 15f;
        public float GoodDealRelief = 10f;
        public float RobberyBaseSeverity = 15f;
        /// <summary>Added in proportion to the share of the victim's cash taken.</summary>
        public float RobberyShareSeverity = 25f;
        public float OfficerKillSeverity = 60f;
        public float OfficerAssaultSeverity = 30f;
        public float BribeTakenSeverity = 8f;
        public float BribeRefusedSeverity = 20f;

        // ----- Ranks, timers and limits -----
        public int MaxRank = 5;
        public int MaxActiveOpps = 8;
        public int MaxScars = 6;
        public int MaxMemoryEntries = 20;
        public int MaxLogEntries = 200;
        public int DefiancePerRank = 3;
        public int FailedThreatsPerRank = 3;
        public int RobberiesPerRank = 2;
        public int PacifiedDays = 3;
        public int CowedDays = 4;
        public int EncounterExpiryDays = 2;
        public float DifficultyScale = 1f;

        // ----- Tribute -----
        public float TributeSpendFactor = 0.1f;
        public float TributeNotorietyFactor = 1.5f;
        /// <summary>Pact demands are joint and 50% higher.</summary>
        public float PactTributeMultiplier = 1.5f;
        /// <summary>Opps with a relationship above this do not come to collect.</summary>
        public float DemandRelationshipCeiling = 0.8f;

        // ----- Threats -----
        public float ThreatenBaseChance = 0.45f;
        public float ThreatenRelationshipBonus = 0.3f;
        public float ThreatenRankPenalty = 0.08f;
        public float ThreatenMinChance = 0.05f;
        public float ThreatenMaxChance = 0.9f;

        // ----- Relationship effects (0..1) -----
        public float TributeRelationshipGain = 0.05f;
        public float RefuseRelationshipLoss = 0.05f;
        public float ThreatenRelationshipLoss = 0.05f;
        public float FailedThreatRelationshipLoss = 0.1f;
        public float TurnRelationshipGain = 0.2f;
        public float GiftRelationshipGain = 0.05f;
        /// <summary>The relationship a cut-loose customer is set to.</summary>
        public float CutLooseRelationship = 0.1f;
        public float RobberyRelationshipLoss = 0.25f;
        public float RumorRelationshipLoss = 0.05f;
        public int RumorTargets = 3;

        // ----- Vendettas -----
        public float ShakedownCashFraction = 0.05f;
        public float ShakedownCashCap = 1000f;

        // ----- Pacts -----
        public bool EnableBloodPacts = true;
        public int PactCheckEveryDays = 3;
        public float PactChance = 0.5f;
        public int PactMinRank = 1;

        // ----- Police -----
        public float BribeBaseAmount = 300f;
        public float BribeRankStep = 150f;
        /// <summary>Dollars added per point of notoriety.</summary>
        public float BribeHeatFactor = 5f;
        public float BribeCap = 5000f;

        // ----- Gifts -----
        public float MinGift = 50f;
        /// <summary>Grudge relieved by a gift the size of the opp's tribute.</summary>
        public float GiftSeverityPerTribute = 50f;

        /// <summary>
        /// The base of a rank's tribute before spend, notoriety and multipliers: $150 at rank I,
        /// so rank I asks about $150–280, growing with the square of rank to $3,750 at rank V.
        /// </summary>
        public float TributeBase(int rank)
        {
            int r = Math.Max(1, rank);
            return 150f * r * r;
        }

        /// <summary>Days between visits: a week at rank I, one day fewer per rank above.</summary>
        public int MoveInterval(int rank) => Math.Max(2, 8 - Math.Max(1, rank));

        public BalanceConfig Sanitize() => new BalanceConfig
        {
            OppThreshold = Guard.Clamp(OppThreshold, 1f, 1000f),
            GrudgeCap = Guard.Clamp(GrudgeCap, 1f, 1000f),
            MaxGrudgeSeverity = Guard.Clamp(MaxGrudgeSeverity, 1f, 100f),
            GrudgeDecayPerDay = Guard.Clamp(GrudgeDecayPerDay, 0f, 100f),
            RelationshipDropTolerance = Guard.Clamp(RelationshipDropTolerance, 0f, 1f),
            GougeSeverity = Guard.Clamp(GougeSeverity, 3f, 100f),
            NeglectSeverity = Guard.Clamp(NeglectSeverity, 3f, 100f),
            StiffedSeverity = Guard.Clamp(StiffedSeverity, 0f, 100f),
            ShortchangeTolerance = Guard.Clamp(ShortchangeTolerance, 0f, 1f),
            ShortchangeSeverity = Guard.Clamp(ShortchangeSeverity, 0f, 100f),
            QualitySeverity = Guard.Clamp(QualitySeverity, 0f, 100f),
            GoodDealRelief = Guard.Clamp(GoodDealRelief, 0f, 100f),
            RobberyBaseSeverity = Guard.Clamp(RobberyBaseSeverity, 0f, 100f),
            RobberyShareSeverity = Guard.Clamp(RobberyShareSeverity, 0f, 100f),
            OfficerKillSeverity = Guard.Clamp(OfficerKillSeverity, 0f, 100f),
            OfficerAssaultSeverity = Guard.Clamp(OfficerAssaultSeverity, 0f, 100f),
            BribeTakenSeverity = Guard.Clamp(BribeTakenSeverity, 0f, 100f),
            BribeRefusedSeverity = Guard.Clamp(BribeRefusedSeverity, 0f, 100f),
            MaxRank = Guard.Clamp(MaxRank, 1, 5),
            MaxActiveOpps = Guard.Clamp(MaxActiveOpps, 1, 100),
            MaxScars = Guard.Clamp(MaxScars, 0, 8),
            MaxMemoryEntries = Guard.Clamp(MaxMemoryEntries, 1, 200),
            MaxLogEntries = Guard.Clamp(MaxLogEntries, 1, 5000),
            DefiancePerRank = Guard.Clamp(DefiancePerRank, 1, 100),
            FailedThreatsPerRank = Guard.Clamp(FailedThreatsPerRank, 1, 100),
            RobberiesPerRank = Guard.Clamp(RobberiesPerRank, 1, 100),
            PacifiedDays = Guard.Clamp(PacifiedDays, 0, 365),
            CowedDays = Guard.Clamp(CowedDays, 0, 365),
            EncounterExpiryDays = Guard.Clamp(EncounterExpiryDays, 0, 365),
            DifficultyScale = Guard.Clamp(DifficultyScale, 0.1f, 10f),
            TributeSpendFactor = Guard.Clamp(TributeSpendFactor, 0f, 10f),
            TributeNotorietyFactor = Guard.Clamp(TributeNotorietyFactor, 0f, 100f),
            PactTributeMultiplier = Guard.Clamp(PactTributeMultiplier, 1f, 10f),
            DemandRelationshipCeiling = Guard.Clamp(DemandRelationshipCeiling, 0f, 1f),
            ThreatenBaseChance = Guard.Clamp(ThreatenBaseChance, 0f, 1f),
            ThreatenRelationshipBonus = Guard.Clamp(ThreatenRelationshipBonus, 0f, 1f),
            ThreatenRankPenalty = Guard.Clamp(ThreatenRankPenalty, 0f, 1f),
            ThreatenMinChance = Guard.Clamp(ThreatenMinChance, 0f, 1f),
            ThreatenMaxChance = Guard.Clamp(ThreatenMaxChance, Guard.Clamp(ThreatenMinChance, 0f, 1f), 1f),
            TributeRelationshipGain = Guard.Clamp(TributeRelationshipGain, 0f, 1f),
            RefuseRelationshipLoss = Guard.Clamp(RefuseRelationshipLoss, 0f, 1f),
            ThreatenRelationshipLoss = Guard.Clamp(ThreatenRelationshipLoss, 0f, 1f),
            FailedThreatRelationshipLoss = Guard.Clamp(FailedThreatRelationshipLoss, 0f, 1f),
            TurnRelationshipGain = Guard.Clamp(TurnRelationshipGain, 0f, 1f),
            GiftRelationshipGain = Guard.Clamp(GiftRelationshipGain, 0f, 1f),
            CutLooseRelationship = Guard.Clamp(CutLooseRelationship, 0f, 1f),
            RobberyRelationshipLoss = Guard.Clamp(RobberyRelationshipLoss, 0f, 1f),
            RumorRelationshipLoss = Guard.Clamp(RumorRelationshipLoss, 0f, 1f),
            RumorTargets = Guard.Clamp(RumorTargets, 0, 50),
            ShakedownCashFraction = Guard.Clamp(ShakedownCashFraction, 0f, 1f),
            ShakedownCashCap = Guard.Clamp(ShakedownCashCap, 0f, 1000000f),
            EnableBloodPacts = EnableBloodPacts,
            PactCheckEveryDays = Guard.Clamp(PactCheckEveryDays, 1, 365),
            PactChance = Guard.Clamp(PactChance, 0f, 1f),
            PactMinRank = Guard.Clamp(PactMinRank, 1, 5),
            BribeBaseAmount = Guard.Clamp(BribeBaseAmount, 0f, 1000000f),
            BribeRankStep = Guard.Clamp(BribeRankStep, 0f, 1000000f),
            BribeHeatFactor = Guard.Clamp(BribeHeatFactor, 0f, 10000f),
            BribeCap = Guard.Clamp(BribeCap, 1f, 1000000f),
            MinGift = Guard.Clamp(MinGift, 1f, 1000000f),
            GiftSeverityPerTribute = Guard.Clamp(GiftSeverityPerTribute, 0f, 1000f),
        };
    }
}
