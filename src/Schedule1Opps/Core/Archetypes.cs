/*
 * What each customer archetype means for the rules and the text. Derive reads an archetype off a
 * profile's own figures: police are Badge, then heavy addiction, big weekly spend, high standards,
 * few deliveries and rare orders pick Fiend, Whale, Connoisseur, Newcomer and Ghost in that order,
 * and everyone else is a Veteran. Each sensitivity is a multiplier on the grudge of its kind,
 * DecayMultiplier scales how fast grudges fade, and IntimidationBonus is added to a threat's
 * chance. VendettaFor picks how an opp hits back, first from the grudge that made it and then
 * from its archetype. Rank titles cover ranks I to V; other ranks are clamped into that range.
 */
using System;

namespace Schedule1Opps.Core
{
    public static class Archetypes
    {
        // Tables in the enum's order: Connoisseur, Fiend, Ghost, Whale, Newcomer, Veteran, Badge.
        private static readonly float[] Tribute = { 1.1f, 0.8f, 1.0f, 1.5f, 0.9f, 1.2f, 1.0f };
        private static readonly float[] Price = { 0.8f, 0.7f, 1.0f, 0.6f, 1.2f, 1.0f, 1.0f };
        private static readonly float[] Quality = { 1.6f, 0.7f, 1.0f, 1.2f, 0.8f, 1.1f, 1.0f };
        private static readonly float[] Quantity = { 1.0f, 1.4f, 1.0f, 0.8f, 0.9f, 1.2f, 1.0f };
        private static readonly float[] Neglect = { 1.0f, 1.3f, 0.6f, 1.2f, 0.8f, 1.1f, 1.0f };
        private static readonly float[] Decay = { 1.0f, 1.3f, 0.6f, 1.0f, 1.2f, 0.8f, 0.5f };
        private static readonly float[] Intimidation = { 0f, 0.1f, -0.05f, -0.05f, 0.15f, -0.1f, -0.2f };

        private static readonly string[] Blurbs =
        {
            "Knows good product and never forgets bad product.",
            "Needs you more than they like you, and hates that.",
            "Orders rarely, says little, remembers everything.",
            "Spends big and expects to be treated like it.",
            "New to you, and still deciding what you are.",
            "Has bought from you for a long time and keeps score.",
            "Carries a badge, and a notebook with your name in it."
        };

        private static readonly string[] RankTitles = { "Sore Customer", "Grudge Keeper", "Collector", "Enforcer", "Street Legend" };
        private static readonly string[] PoliceRankTitles = { "Beat Cop", "Sergeant", "Detective", "Lieutenant", "Captain" };

        public static Archetype Derive(CustomerProfile profile)
        {
            if (profile == null) return Archetype.Newcomer;
            if (profile.IsPolice) return Archetype.Badge;
            if (profile.Addiction >= 0.7f) return Archetype.Fiend;
            if (profile.WeeklySpend >= 1000f) return Archetype.Whale;
            if (profile.Standards >= 3) return Archetype.Connoisseur;
            if (profile.CompletedDeliveries < 3) return Archetype.Newcomer;
            if (profile.OrdersPerWeek <= 1) return Archetype.Ghost;
            return Archetype.Veteran;
        }

        public static string Name(Archetype archetype) => archetype.ToString();
        public static string Blurb(Archetype archetype) => Blurbs[Index(archetype)];
        public static float TributeMultiplier(Archetype archetype) => Tribute[Index(archetype)];
        public static float PriceSensitivity(Archetype archetype) => Price[Index(archetype)];
        public static float QualitySensitivity(Archetype archetype) => Quality[Index(archetype)];
        public static float QuantitySensitivity(Archetype archetype) => Quantity[Index(archetype)];
        public static float NeglectSensitivity(Archetype archetype) => Neglect[Index(archetype)];
        public static float DecayMultiplier(Archetype archetype) => Decay[Index(archetype)];
        public static float IntimidationBonus(Archetype archetype) => Intimidation[Index(archetype)];

        public static VendettaKind VendettaFor(Archetype archetype, GrudgeKind? grudge)
        {
            switch (grudge)
            {
                case GrudgeKind.Shortchanged:
                case GrudgeKind.Robbed: return VendettaKind.Shakedown;
                case GrudgeKind.CutProduct: return VendettaKind.Whisper;
                case GrudgeKind.Gouged: return VendettaKind.Undercut;
                case GrudgeKind.Stiffed: return VendettaKind.Sabotage;
                case GrudgeKind.Humiliated:
                case GrudgeKind.Betrayed: return VendettaKind.Obsession;
            }
            switch (archetype)
            {
                case Archetype.Connoisseur:
                case Archetype.Ghost:
                case Archetype.Newcomer: return VendettaKind.Whisper;
                case Archetype.Fiend: return VendettaKind.Sabotage;
                case Archetype.Whale:
                case Archetype.Veteran: return VendettaKind.Undercut;
                default: return VendettaKind.Shakedown;
            }
        }

        /// <summary>Completes "They are calling you ... now — ", so it starts in lower case.</summary>
        public static string VendettaBlurb(VendettaKind vendetta)
        {
            switch (vendetta)
            {
                case VendettaKind.Whisper: return "and every customer they know will hear why";
                case VendettaKind.Undercut: return "and they will take your regulars with them";
                case VendettaKind.Sabotage: return "and they know where you keep your things";
                case VendettaKind.Obsession: return "and this stopped being about money";
                default: return "and they mean to take it out of your pocket";
            }
        }

        public static string RankTitle(int rank) => RankTitles[Guard.Clamp(rank, 1, 5) - 1];
        public static string PoliceRankTitle(int rank) => PoliceRankTitles[Guard.Clamp(rank, 1, 5) - 1];

        private static int Index(Archetype archetype) => Guard.Clamp((int)archetype, 0, Blurbs.Length - 1);
    }
}
