/*
 * Holds the data each save keeps about customers and their encounters: a CustomerRecord per
 * customer with grudges, scars, memories, weapon, day timers and counters, plus the shapes for
 * encounters, options, effects, resolution results, engine events, log entries and stats.
 * CustomerRecord works out its grudge score, dominant grudge and display name from its own fields.
 * AddMemory keeps the memory list within the limit in the balance config. Copy returns a record
 * whose lists are new, filled from each element's own Copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Schedule1Opps.Core
{
    /// <summary>What is remembered about one customer, kept in each save file.</summary>
    public sealed class CustomerRecord
    {
        // ----- Identity (set once) -----
        public CustomerProfile Profile = new CustomerProfile();
        public Archetype Archetype;

        // ----- Grudge state (only meaningful once a grudge exists) -----
        public OppStatus Status;
        /// <summary>
        /// IsOpp and DisplayName treat any Rank above zero as an opp; at zero the epithet is never
        /// shown.
        /// </summary>
        public int Rank;
        public List<Grudge> Grudges = new List<Grudge>();

        // ----- Title -----
        /// <summary>A short phrase shown after the customer's name.</summary>
        public string Epithet = "";

        public VendettaKind Vendetta;
        public List<Scar> Scars = new List<Scar>();
        public List<MemoryEntry> Memory = new List<MemoryEntry>();

        // ----- Dates (in-game days; -999 means never) -----
        public int CreatedDay;
        public int LastDealDay = -999;
        public int LastRobbedDay = -999;

        // ----- Weapon -----
        public string WeaponId = "";
        public string WeaponName = "";
        public int WeaponRank;

        // ----- Moves -----
        public int LastRelationshipDay = -999;
        public int LastRankUpDay = -999;
        public int NextMoveDay;
        public int LastMoveDay = -999;
        /// <summary>
        /// Unlike the -999 day fields, these three default to -1.
        /// </summary>
        public int CowedUntilDay = -1;
        public int PacifiedUntilDay = -1;
        public int ReturnDay = -1;

        // ----- Small counters -----
        public int Defiance;
        public int FailedThreats;
        public int TimesSettled;
        public int Robberies;
        public int TimesKilled;
        public int Returns;

        // ----- Payment history -----
        public float LastTribute;
        public float TotalPaid;
        public float LastKnownRelationship;

        // ----- Pacts -----
        public string PactId = "";

        public int LastCleanDealDay = -999;

        // ----- One-shot flags -----
        public bool WarnedAtCap;
        public bool Hinted;
        public bool AwaitingReturnEncounter;

        // ----- Convenience -----
        public string Id => Profile.Id;
        public string Name => Profile.Name;
        public bool IsOpp => Rank > 0;
        public bool IsPolice => Profile != null && Profile.IsPolice;

        /// <summary>
        /// For example, Name Ray, Epithet Knife and Rank 2 give Ray "Knife"; with Rank 0 or an
        /// empty epithet the plain name is returned.
        /// </summary>
        public string DisplayName => Rank == 0 || string.IsNullOrEmpty(Epithet)
            ? Name
            : Name + " \"" + Epithet + "\"";

        /// <summary>Sum of all grudge severity, capped by the balance config.</summary>
        public float GrudgeScore(BalanceConfig balance)
        {
            // Adds up every grudge's Severity and passes the total to Guard.Clamp with 0 and
            // balance.GrudgeCap; with no grudges the sum is 0, and severities 3 and 4.5 give a raw
            // total of 7.5 before the cap.
            float sum = 0f;
            for (int i = 0; i < Grudges.Count; i++) sum += Grudges[i].Severity;
            return Guard.Clamp(sum, 0f, balance.GrudgeCap);
        }

        public Grudge DominantGrudge()
        {
            // Returns null when there are no grudges; because the test is a strict greater-than,
            // ties go to the earliest grudge, so severities 2, 5, 5 pick the one at index 1.
            Grudge best = null;
            for (int i = 0; i < Grudges.Count; i++)
                if (best == null || Grudges[i].Severity > best.Severity) best = Grudges[i];
            return best;
        }

        public bool HasScar(ScarKind kind)
        {
            for (int i = 0; i < Scars.Count; i++) if (Scars[i].Kind == kind) return true;
            return false;
        }

        public bool HasMemoryAbout(string fragment)
        {
            // Does a case-insensitive substring search over each entry's Text; an empty fragment
            // is found at index 0 in every string, so it matches whenever any memory exists.
            for (int i = 0; i < Memory.Count; i++)
                if (Memory[i].Text.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>Add a memory entry, dropping the oldest entries if the list is full.</summary>
        public void AddMemory(int day, string text, bool milestone, BalanceConfig balance)
        {
            // The new entry is added before trimming, so for a moment the list can be one over the
            // limit; then the oldest entries are removed from the front, milestone or not. With a
            // limit of 20 and 20 entries, adding one gives 21 and index 0 is dropped. A limit of
            // zero or less empties the list, the new entry included.
            Memory.Add(new MemoryEntry { Day = day, Text = text, Milestone = milestone });
            while (Memory.Count > balance.MaxMemoryEntries)
            {
                Memory.RemoveAt(0);
            }
        }

        public CustomerRecord Copy()
        {
            // Each list is rebuilt from its elements' Copy calls, so adding or removing items on
            // the copy leaves this record's lists untouched; strings are immutable and are shared.
            // Profile.Copy is called without a null check.
            return new CustomerRecord
            {
                Profile = Profile.Copy(),
                Archetype = Archetype,
                Grudges = Grudges.Select(g => g.Copy()).ToList(),
                Status = Status,
                Rank = Rank,
                Epithet = Epithet,
                Vendetta = Vendetta,
                Scars = Scars.Select(s => s.Copy()).ToList(),
                Memory = Memory.Select(m => m.Copy()).ToList(),
                CreatedDay = CreatedDay,
                LastDealDay = LastDealDay,
                LastRobbedDay = LastRobbedDay,
                WeaponId = WeaponId,
                WeaponName = WeaponName,
                WeaponRank = WeaponRank,
                LastRelationshipDay = LastRelationshipDay,
                LastRankUpDay = LastRankUpDay,
                NextMoveDay = NextMoveDay,
                LastMoveDay = LastMoveDay,
                CowedUntilDay = CowedUntilDay,
                PacifiedUntilDay = PacifiedUntilDay,
                ReturnDay = ReturnDay,
                Defiance = Defiance,
                FailedThreats = FailedThreats,
                TimesSettled = TimesSettled,
                Robberies = Robberies,
                TimesKilled = TimesKilled,
                Returns = Returns,
                LastTribute = LastTribute,
                TotalPaid = TotalPaid,
                LastKnownRelationship = LastKnownRelationship,
                PactId = PactId,
                WarnedAtCap = WarnedAtCap,
                Hinted = Hinted,
                LastCleanDealDay = LastCleanDealDay,
                AwaitingReturnEncounter = AwaitingReturnEncounter
            };
        }
    }

    /// <summary>
    /// What the game says about one customer or officer. Relationship and Addiction run 0..1,
    /// RawRelationship is the game's own 0..5 scale, and Day is when the profile was last seen.
    /// </summary>
    public sealed class CustomerProfile
    {
        public string Id = "";
        public string Name = "";
        public string Drug = "";
        public int Standards;
        public float Affinity;
        public float Addiction;
        public float Relationship;
        public float RawRelationship;
        public float WeeklySpend;
        public int OrdersPerWeek;
        public int CompletedDeliveries;
        public int Day;
        public bool IsPolice;

        public CustomerProfile Copy() => (CustomerProfile)MemberwiseClone();
    }

    /// <summary>One kind of wrong; repeats of the same kind add to its Severity and Count.</summary>
    public sealed class Grudge
    {
        public GrudgeKind Kind;
        public float Severity;
        public int Day;
        public int Count;
        public string Note = "";

        public Grudge Copy() => (Grudge)MemberwiseClone();
    }

    public sealed class Scar
    {
        public ScarKind Kind;
        public int Day;

        public Scar Copy() => (Scar)MemberwiseClone();
    }

    /// <summary>A dated line of what the customer remembers; milestones mark turning points.</summary>
    public sealed class MemoryEntry
    {
        public int Day;
        public string Text = "";
        public bool Milestone;

        public MemoryEntry Copy() => (MemoryEntry)MemberwiseClone();
    }

    /// <summary>
    /// GameState.FindPact matches a CustomerRecord's PactId against Id here.
    /// </summary>
    public sealed class Pact
    {
        public string Id = "";
        public List<string> Members = new List<string>();
        public int FormedDay;
    }

    public sealed class EncounterOption
    {
        public ResolutionKind Kind;
        public string Label = "";
        /// <summary>A phrase telling you what this approach usually gets you.</summary>
        public string Hint = "";
        public float Cost;
        public float Risk;
        public bool Enabled = true;
    }

    /// <summary>
    /// GameState.Find resolves RecordId to a CustomerRecord by comparing it with CustomerRecord.Id.
    /// </summary>
    public sealed class Encounter
    {
        public string Id = "";
        public string RecordId = "";
        public EncounterKind Kind;
        public string Title = "";
        public string Body = "";
        public List<EncounterOption> Options = new List<EncounterOption>();
        public int CreatedDay;
        public int ExpiresDay;
        public bool Resolved;
        public ResolutionKind Chosen;
        public string OutcomeText = "";
    }

    public sealed class Effect
    {
        public EffectKind Kind;
        public float Amount;
        public string RecordId = "";
        /// <summary>Free text for narrative and setup effects.</summary>
        public string Text = "";
    }

    /// <summary>The result of applying an option, before it becomes game events.</summary>
    public sealed class ResolutionResult
    {
        public bool Accepted = true;
        public string Title = "";
        public string Narrative = "";
        public string LogLine = "";
        public List<Effect> Effects = new List<Effect>();
    }

    /// <summary>Something the integration layer must perform in the real game.</summary>
    public sealed class EngineEvent
    {
        public EngineEventKind Kind;
        public string RecordId = "";
        public string Text = "";
        public string SubText = "";
        public bool Toast = true;
    }

    /// <summary>
    /// Kind is a free-form string rather than an enum, so the code that writes and reads it must
    /// agree on its values.
    /// </summary>
    public sealed class LogEntry
    {
        public int Day;
        public string Text = "";
        public string Kind = "";
    }

    /// <summary>
    /// All counters start at zero in a new GameState, which creates one Stats instance.
    /// </summary>
    public sealed class Stats
    {
        public int DealsSeen;
        public int GrudgesCreated;
        public int OppsBorn;
        public int EncountersResolved;
        public int TributesPaid;
        public int ThreatsWon;
        public int ThreatsLost;
        public int Kills;
        public int Returns;
        public int Gifts;
        public int PactsFormed;
        public int Robberies;
        public int BribesPaid;
        public float CashRobbed;
        public float CashPaid;
        public float CashTaken;
    }
}
