/*
 * Holds everything one save slot keeps: the clock, notoriety, customer records, encounters, pacts,
 * log, stats and random number state, with lookups that find a record or pact by id. Find and
 * FindPact scan their lists in order and return the first match, or null for a missing, null or
 * empty id.
 */
using System;
using System.Collections.Generic;

namespace Schedule1Opps.Core
{
    /// <summary>
    /// The whole save file.  One instance per *save slot*.
    /// </summary>
    public sealed class GameState
    {
        public long SaveCreatedTicks;
        public string ModVersion = "";
        public string SaveSlot = "";
        public int LastDay = 1;
        public int LastMinute;

        public float Notoriety;
        public float NotorietyOffset;
        public List<CustomerRecord> Records = new List<CustomerRecord>();
        public List<Encounter> Encounters = new List<Encounter>();
        public List<Pact> Pacts = new List<Pact>();
        public List<LogEntry> Log = new List<LogEntry>();
        public Stats Stats = new Stats();

        /// <summary>Random number state, persisted with the save.</summary>
        public ulong RngState;

        public int Schema = SaveCodec.CurrentSchema;

        /// <summary>
        /// If two records share an id, only the earlier one is ever returned.
        /// </summary>
        public CustomerRecord Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < Records.Count; i++) if (Records[i].Id == id) return Records[i];
            return null;
        }

        public Pact FindPact(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < Pacts.Count; i++) if (Pacts[i].Id == id) return Pacts[i];
            return null;
        }
    }
}
