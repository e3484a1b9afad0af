/*
 * Chooses the weapon a rival carries from the weapons the game reports, using only each entry's
 * ranged flag, power and id. Choose splits the valid entries into melee and ranged and picks a
 * type from the rank, and from the seed at rank two. It then sorts that type by power and id,
 * narrows it to a power window for the rank, and indexes into the window with a hash of seed, rank
 * and type. The same inputs therefore give the same weapon whatever order the list arrives in.
 */
using System;
using System.Collections.Generic;

namespace Schedule1Opps.Core
{
    /// <summary>
    /// One weapon Unity reported, reduced to the two things selection cares about.
    /// Kept separate from <c>UnityEngine.Component</c> so every tie and spread decision
    /// is testable without launching the game.
    /// </summary>
    public sealed class WeaponChoice
    {
        public bool Ranged;
        public float Power;
        public string Id = "";
        public string Name = "";
    }

    /// <summary>
    /// Picks the weapon an Opp's scaling gun will hold.
    ///
    /// Two rules keep this honest:
    ///  1. It uses every weapon of the chosen TYPE, so a single deterministic pick can
    ///     never mean "every Opp at Rank V carries one revolver". V shoots harder, not
    ///     differently.
    ///  2. Selection is a pure function of the weapon ids and power, so the armory does not
    ///     reshuffle every time Unity reports the list in a slightly different order.
    /// </summary>
    public static class WeaponPicker
    {
        public static WeaponChoice Choose(List<WeaponChoice> options, string seed, int rank)
        {
            if (options == null || options.Count == 0) return null;

            var melee = new List<WeaponChoice>();
            var ranged = new List<WeaponChoice>();
            for (int i = 0; i < options.Count; i++)
            {
                WeaponChoice choice = options[i];
                // Entries without an Id are dropped; if none remain, the result is null.
                if (choice == null || string.IsNullOrEmpty(choice.Id)) continue;
                if (choice.Ranged) ranged.Add(choice);
                else melee.Add(choice);
            }
            if (melee.Count == 0 && ranged.Count == 0) return null;

            rank = Guard.Clamp(rank, 1, 5);

            // Rank one fights with melee, rank three and up with ranged; rank two takes
            // a type that stays stable for its seed.
            bool useRanged;
            // Rank three and up ask for ranged and rank one asks for melee unless there is none.
            // Rank two asks for ranged when the seed's hash is not divisible by 3, which is
            // roughly two seeds in three.
            if (rank >= 3) useRanged = true;
            else if (rank <= 1) useRanged = melee.Count == 0;
            else useRanged = Hash(seed + "|type") % 3u != 0u;

            // If the requested type has no entries the other type is used; the earlier empty check
            // ensures that one of them has entries.
            if (useRanged && ranged.Count == 0) useRanged = false;
            if (!useRanged && melee.Count == 0) useRanged = true;

            List<WeaponChoice> bucket = useRanged ? ranged : melee;
            // Sorting by power, then by ordinal id, makes the order independent of the input
            // order.
            bucket.Sort(Compare);

            int windowStart = 0;
            int windowSize = bucket.Count;
            // With three or more weapons the rank picks a window of windowSize entries from
            // windowStart. With eight weapons the window is indices 0–3 at rank two or below, 2–5
            // at rank three and 3–7 above that. Smaller buckets use every entry.
            if (bucket.Count >= 3)
            {
                if (rank <= 2)
                {
                    windowStart = 0;
                    windowSize = Math.Max(2, bucket.Count / 2);
                }
                else if (rank == 3)
                {
                    windowStart = bucket.Count / 4;
                    windowSize = Math.Max(2, bucket.Count / 2);
                }
                else
                {
                    windowStart = Math.Max(0, bucket.Count / 2 - 1);
                    windowSize = bucket.Count - windowStart;
                }
            }

            // Because rank and type are part of the hash input, the weapon is picked again when a
            // rival ranks up and stays fixed while its rank holds.
            uint spread = Hash(seed + "|" + rank.ToString() + "|" + (useRanged ? "r" : "m"));
            return bucket[windowStart + (int)(spread % (uint)windowSize)];
        }

        private static int Compare(WeaponChoice a, WeaponChoice b)
        {
            int byPower = a.Power.CompareTo(b.Power);
            return byPower != 0 ? byPower : string.CompareOrdinal(a.Id, b.Id);
        }

        // FNV-1a, reproducible across runtimes.
        private static uint Hash(string text)
        {
            unchecked
            {
                uint hash = 2166136261u;
                if (text != null)
                {
                    for (int i = 0; i < text.Length; i++)
                    {
                        hash ^= text[i];
                        hash *= 16777619u;
                    }
                }
                return hash;
            }
        }
    }
}
