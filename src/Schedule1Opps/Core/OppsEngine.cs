/*
 * Keeps one record per known customer or officer and turns observed deals, relationship drops,
 * robberies, deaths and officer incidents into grudges that can lift a watcher (rank 0) into a
 * ranked opp. The shell feeds it observations and game days. TickDay decays grudges, runs timers,
 * brings the dead back, forms pacts and opens at most one pending encounter, which Resolve settles
 * into cash, relationship and rumour effects for the shell to apply. Events and auto-resolved
 * results queue here until drained. Dirty marks unsaved changes until MarkSaved, and Export writes
 * the RNG position back so a reload continues the same sequence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Schedule1Opps.Core
{
    /// <summary>
    /// The game‑agnostic brain: everything the opportunists do, in plain data
    /// and method calls. No Unity, no RNG from Random.Shared, no file I/O. The
    /// shell feeds it observations and the game‑time day; it answers with
    /// events, encounters and resolutions.
    /// </summary>
    public sealed class OppsEngine
    {
        /// <summary>
        /// Notifications built up by every mutation. DrainEvents hands them over and empties the
        /// list. The list is not part of GameState, so anything not drained before the engine is
        /// dropped is lost.
        /// </summary>
        private readonly List<EngineEvent> _events = new List<EngineEvent>();
        /// <summary>
        /// Results of encounters that ExpirePending resolved as Ignore for the player; only
        /// accepted results are queued here, for DrainAutoResults.
        /// </summary>
        private readonly List<ResolutionResult> _autoResults = new List<ResolutionResult>();

        /// <summary>
        /// Raised by any change that should reach the save; only MarkSaved clears it.
        /// </summary>
        public bool Dirty { get; private set; }

        private readonly BalanceConfig _balance;
        private readonly GameState _state;
        private readonly DeterministicRng _rng;
        /// <summary>
        /// Most rank-0 records PruneWatched keeps. Past this count, the records with the lowest
        /// grudges are removed at the end of each tick.
        /// </summary>
        private const int PruneWatchedBeyond = 70;

        public BalanceConfig Balance => _balance;
        public GameState State => _state;
        public DeterministicRng Rng => _rng;

        /// <summary>
        /// Balance is sanitized here, so every construction path shares clamped settings. A stored
        /// RngState of zero counts as unseeded and is replaced by a seed derived from the save slot
        /// and last day, so the same slot and day always give the same sequence.
        /// </summary>
        private OppsEngine(BalanceConfig balance, GameState state)
        {
            _balance = (balance ?? new BalanceConfig()).Sanitize();
            _state = state ?? new GameState();
            _rng = new DeterministicRng(_state.RngState == 0
                ? DeterministicRng.SeedFrom(_state.SaveSlot + "|" + _state.LastDay)
                : _state.RngState);
        }

        /// <summary>
        /// Starts a fresh state at day 0. A seed of 0 falls through to the constructor's derived
        /// seed, so slot "A" seeds from "A|0".
        /// </summary>
        public static OppsEngine CreateNew(BalanceConfig balance, string saveSlot, ulong seed, string modVersion)
        {
            var state = new GameState
            {
                SaveSlot = saveSlot ?? "",
                ModVersion = modVersion ?? "",
                RngState = seed,
                LastDay = 0,
            };
            return new OppsEngine(balance, state);
        }

        /// <summary>
        /// Wraps persisted data. Any defaults the shell could not supply (and
        /// old saves where a field was missing) are filled and clamped here.
        /// </summary>
        public static OppsEngine Import(GameState state, BalanceConfig balance, string modVersion, List<string> warnings)
        {
            // Null lists from older saves are replaced before construction, so the constructor and
            // SanitizeLoaded can iterate without null checks. The version stamp is always
            // overwritten with the running one.
            if (state == null) state = new GameState();
            state.Records ??= new List<CustomerRecord>();
            state.Encounters ??= new List<Encounter>();
            state.Pacts ??= new List<Pact>();
            state.Log ??= new List<LogEntry>();
            state.Stats ??= new Stats();
            state.ModVersion = modVersion ?? "";
            // Same derivation as the constructor. Doing it here stores the seed in the state
            // object itself before the engine wraps it.
            if (state.RngState == 0) state.RngState = DeterministicRng.SeedFrom(state.SaveSlot + "|" + state.LastDay);

            // Sanitizing needs the engine's clamped balance (MaxRank, MaxScars, MaxMemoryEntries),
            // so it runs only after construction.
            var engine = new OppsEngine(balance, state);
            engine.SanitizeLoaded(warnings);
            return engine;
        }

        /// <summary>
        /// Repairs a loaded state in place so the rest of the engine can rely on it: unique
        /// non-empty record ids, rank 0 exactly when watching, positive grudges under the cap,
        /// bounded scars and memory, profile fields in range, no open encounter for a record that
        /// is out of play, and pacts with at least two existing members. Each notable repair adds a
        /// readable line to warnings when a list is supplied.
        /// </summary>
        private void SanitizeLoaded(List<string> warnings)
        {
            bool changed = false;
            int removedEmpty = 0;
            _state.Notoriety = Guard.Clamp(_state.Notoriety, 0, 100);
            _state.NotorietyOffset = Guard.Clamp(_state.NotorietyOffset, -30, 30);
            if (_state.SaveCreatedTicks < 0) _state.SaveCreatedTicks = 0;
            var seenIds = new HashSet<string>();
            // Walking backwards lets RemoveAt drop entries without skipping the next one. It also
            // means that when two records share an id, the one later in the list is kept and the
            // earlier copies are dropped.
            for (int i = _state.Records.Count - 1; i >= 0; i--)
            {
                var r = _state.Records[i];
                if (r == null || r.Profile == null || string.IsNullOrEmpty(r.Profile.Id))
                {
                    _state.Records.RemoveAt(i);
                    if (warnings != null) warnings.Add("Dropped a nameless customer record.");
                    continue;
                }
                if (!seenIds.Add(r.Profile.Id))
                {
                    _state.Records.RemoveAt(i);
                    if (warnings != null) warnings.Add("Dropped a duplicate record for " + r.Profile.Name + ".");
                    continue;
                }
                r.Grudges ??= new List<Grudge>();
                r.Scars ??= new List<Scar>();
                r.Memory ??= new List<MemoryEntry>();

                // A rank with neither grudge nor any history is a false opp:
                // return it to watching.
                bool rankWithoutHistory =
                    r.Rank > 0 && (r.Status == OppStatus.Watching || r.Status == OppStatus.Active) &&
                    r.Grudges.Count == 0 && r.Memory.Count == 0 &&
                    string.IsNullOrEmpty(r.Epithet) && r.Scars.Count == 0 &&
                    r.TimesKilled == 0 && r.TimesSettled == 0 && r.Robberies == 0 &&
                    r.Defiance == 0 && r.FailedThreats == 0;
                // The check requires zero on every history signal, so any grudge, memory, epithet,
                // scar, kill, settlement, robbery, defiance or failed threat keeps the rank.
                // removedEmpty counts these resets so notoriety is recomputed once after the loop.
                if (rankWithoutHistory)
                {
                    r.Rank = 0;
                    r.Status = OppStatus.Watching;
                    r.CreatedDay = 0;
                    r.LastRankUpDay = -999;
                    r.NextMoveDay = 0;
                    r.Hinted = false;
                    removedEmpty++;
                }

                // After clamping, rank 0 and Watching are made to agree both ways. A rank-0 record
                // in any other status, for example Dead or Cowed, is raised to rank 1, and a
                // ranked record left Watching becomes Active.
                r.Rank = Guard.Clamp(r.Rank, 0, _balance.MaxRank);
                if (r.Rank == 0 && r.Status != OppStatus.Watching)
                    r.Rank = Math.Max(1, r.Rank);
                if (r.Rank == 0) r.Status = OppStatus.Watching;
                if (r.Rank > 0 && r.Status == OppStatus.Watching)
                    r.Status = OppStatus.Active;
                // Null and non-positive grudges are dropped; the remaining ones are clamped into
                // 0..MaxGrudgeSeverity.
                for (int g = r.Grudges.Count - 1; g >= 0; g--)
                {
                    if (r.Grudges[g] == null || r.Grudges[g].Severity <= 0)
                    {
                        r.Grudges.RemoveAt(g);
                        continue;
                    }
                    r.Grudges[g].Severity = Guard.Clamp(r.Grudges[g].Severity, 0, _balance.MaxGrudgeSeverity);
                }
                // Null scars are removed first. The trims that follow then drop entries from the
                // front of the scar and memory lists until each fits MaxScars and
                // MaxMemoryEntries.
                for (int s = r.Scars.Count - 1; s >= 0; s--)
                {
                    if (r.Scars[s] == null) { r.Scars.RemoveAt(s); continue; }
                }
                while (r.Scars.Count > _balance.MaxScars) r.Scars.RemoveAt(0);
                while (r.Memory.Count > _balance.MaxMemoryEntries) r.Memory.RemoveAt(0);
                // Profile values are forced into fixed ranges: addiction and relationship 0–1, raw
                // relationship 0–5, standards 0–4, and spend, orders and deliveries between zero
                // and their caps.
                r.Profile.Addiction = Guard.Clamp(r.Profile.Addiction, 0, 1);
                r.Profile.Relationship = Guard.Clamp(r.Profile.Relationship, 0, 1);
                r.Profile.RawRelationship = Guard.Clamp(r.Profile.RawRelationship, 0, 5);
                r.Profile.Standards = Guard.Clamp(r.Profile.Standards, 0, 4);
                r.Profile.WeeklySpend = Guard.Clamp(r.Profile.WeeklySpend, 0, 100000);
                r.Profile.OrdersPerWeek = Guard.Clamp(r.Profile.OrdersPerWeek, 0, 60);
                r.Profile.CompletedDeliveries = Guard.Clamp(r.Profile.CompletedDeliveries, 0, 100000);
                // Out-of-range archetype and vendetta numbers from a save are clamped to the
                // nearest end rather than rejected. A police profile always ends up Badge whatever
                // was stored.
                r.Archetype = (Archetype)Guard.Clamp((int)r.Archetype, 0, 6);
                if (r.Profile.IsPolice) r.Archetype = Archetype.Badge;
                r.Vendetta = (VendettaKind)Guard.Clamp((int)r.Vendetta, 0, 4);
                r.Defiance = Guard.Clamp(r.Defiance, 0, 1000);
                r.Robberies = Guard.Clamp(r.Robberies, 0, 100000);
                // Ranked records are lifted to their scar floor, so a rank-1 record carrying
                // Scarred or Deathmarked becomes rank 2.
                if (r.Rank > 0) r.Rank = Math.Max(r.Rank, RankFloorFor(r));
                if (r.Rank >= 4 && !r.HasScar(ScarKind.IronJaw))
                {
                    // Older saves may have crossed the rank‑IV threshold
                    // before this scar existed. Do it through the normal
                    // scar limit so the invariant is repaired without making
                    // Load mutate notoriety as a side‑effect.
                    if (r.Scars.Count < _balance.MaxScars)
                    {
                        // The scar is dated to the last ticked day, never negative. Unlike
                        // AddScar, this adds no event, no log line and no rank-floor change.
                        r.Scars.Add(new Scar { Kind = ScarKind.IronJaw, Day = Math.Max(0, _state.LastDay) });
                        changed = true;
                        if (warnings != null) warnings.Add(r.Profile.Name + " received Iron Jaw for reaching rank IV in an older save.");
                    }
                }
                // Weapon strings are held to the same 128- and 80-character limits that
                // AssignWeapon enforces.
                r.LastKnownRelationship = Guard.Clamp(r.LastKnownRelationship, 0, 1);
                r.WeaponId ??= "";
                r.WeaponName ??= "";
                if (r.WeaponId.Length > 128) r.WeaponId = r.WeaponId.Substring(0, 128);
                if (r.WeaponName.Length > 80) r.WeaponName = r.WeaponName.Substring(0, 80);
                r.WeaponRank = Guard.Clamp(r.WeaponRank, 0, _balance.MaxRank);
                // A weapon belongs only to a ranked opp. Rank 0 clears every weapon field, and a
                // missing weapon id clears the name and rank that would otherwise describe
                // nothing.
                if (r.Rank == 0)
                {
                    r.WeaponId = "";
                    r.WeaponName = "";
                    r.WeaponRank = 0;
                }
                else if (string.IsNullOrEmpty(r.WeaponId))
                {
                    r.WeaponName = "";
                    r.WeaponRank = 0;
                }
            }
            // Encounters without a record id are deleted outright. Open ones whose record is gone,
            // dead, retired or turned are closed with a note instead, so they stay as resolved
            // history for TrimEncounters.
            for (int e = _state.Encounters.Count - 1; e >= 0; e--)
            {
                var enc = _state.Encounters[e];
                if (enc == null || string.IsNullOrEmpty(enc.RecordId)) { _state.Encounters.RemoveAt(e); continue; }
                enc.Options ??= new List<EncounterOption>();
                var r = _state.Find(enc.RecordId);
                if (!enc.Resolved && (r == null || r.Status == OppStatus.Dead || r.Status == OppStatus.Retired || r.Status == OppStatus.Turned))
                {
                    enc.Resolved = true;
                    enc.OutcomeText = "Closed on load: they were in no position to collect.";
                }
            }
            // A pact needs at least two member ids, and at least two of them must still have
            // records; otherwise it is removed. Members are only counted here, not checked for
            // status.
            for (int p = _state.Pacts.Count - 1; p >= 0; p--)
            {
                var pact = _state.Pacts[p];
                if (pact == null || pact.Members == null || pact.Members.Count < 2)
                { _state.Pacts.RemoveAt(p); continue; }
                int alive = 0;
                for (int m = 0; m < pact.Members.Count; m++) if (_state.Find(pact.Members[m]) != null) alive++;
                if (alive < 2) _state.Pacts.RemoveAt(p);
            }
            // Runs after pact pruning, so records pointing at a removed pact lose their dangling
            // PactId.
            for (int r = 0; r < _state.Records.Count; r++)
            {
                var rec = _state.Records[r];
                if (!string.IsNullOrEmpty(rec.PactId) && _state.FindPact(rec.PactId) == null) rec.PactId = "";
            }
            if (changed) Dirty = true;
            // Notoriety is recomputed only after legacy resets, because those resets remove rank
            // from the notoriety sum.
            if (removedEmpty > 0)
            {
                Dirty = true;
                RecomputeNotoriety();
                if (warnings != null) warnings.Add("Cleared " + removedEmpty + " legacy records that were marked as opps without a grudge.");
            }
        }

        // ---------------------------------------------------------------
        // Feed
        // ---------------------------------------------------------------

        public List<EngineEvent> DrainEvents()
        {
            // Returns a copy and clears the queue, so each event is delivered once; events raised
            // later go to the next drain.
            var list = new List<EngineEvent>(_events);
            _events.Clear();
            return list;
        }

        /// <summary>Auto‑resolved encounters (ignored past their deadline) that the
        /// shell may need to act on — e.g. a Shakedown that took the cash.</summary>
        public List<ResolutionResult> DrainAutoResults()
        {
            var list = new List<ResolutionResult>(_autoResults);
            _autoResults.Clear();
            return list;
        }

        /// <summary>
        /// Call after the shell has persisted Export's state; the next mutation raises Dirty again.
        /// </summary>
        public void MarkSaved() => Dirty = false;

        // ---------------------------------------------------------------
        // Queries for the UI (pure reads, no ticks)
        // ---------------------------------------------------------------

        public List<CustomerRecord> Opps()
        {
            // Lists every ranked record except retired ones, including dead, turned, cowed and
            // pacified records. Sorted by rank descending, then by the soonest NextMoveDay.
            var list = new List<CustomerRecord>();
            for (int i = 0; i < _state.Records.Count; i++)
            {
                var r = _state.Records[i];
                if (r.Rank > 0 && r.Status != OppStatus.Retired) list.Add(r);
            }
            list.Sort((a, b) =>
            {
                int rankCmp = b.Rank.CompareTo(a.Rank);
                if (rankCmp != 0) return rankCmp;
                return a.NextMoveDay.CompareTo(b.NextMoveDay);
            });
            return list;
        }

        public List<CustomerRecord> Watching()
        {
            // Only rank-0 watchers with a positive grudge score, largest score first. The score is
            // recomputed on every comparison of the sort.
            var list = new List<CustomerRecord>();
            for (int i = 0; i < _state.Records.Count; i++)
            {
                var r = _state.Records[i];
                if (r.Rank == 0 && r.Status == OppStatus.Watching && r.GrudgeScore(_balance) > 0) list.Add(r);
            }
            list.Sort((a, b) => b.GrudgeScore(_balance).CompareTo(a.GrudgeScore(_balance)));
            return list;
        }

        public Encounter PendingEncounter
        {
            get
            {
                // Returns the first unresolved encounter in list order. Both paths that create
                // encounters check this for null first, so a second one is not opened while one is
                // pending.
                for (int i = 0; i < _state.Encounters.Count; i++)
                    if (_state.Encounters[i] != null && !_state.Encounters[i].Resolved) return _state.Encounters[i];
                return null;
            }
        }

        /// <summary>
        /// Police records are priced by BribeFor instead. Otherwise rank counts as at least 1. The
        /// TributeBase plus spend and notoriety terms is multiplied by archetype, difficulty, a
        /// live pact and each scar, rounded to money and floored at $25. Notoriety counts in
        /// proportion to rank: at rank II it adds 2/5 of its full factor.
        /// </summary>
        public float TributeFor(CustomerRecord record)
        {
            if (record == null) return 0;
            if (record.IsPolice) return BribeFor(record);
            int rank = Math.Max(1, record.Rank);
            // Base is chosen so rank I (~$150–280) is affordable early; rank V a
            // brutal late‑game sum. Spend and notoriety both pad it so a good
            // customer is worth more — and so is a famous reputation.
            float tribute = _balance.TributeBase(rank)
                + record.Profile.WeeklySpend * _balance.TributeSpendFactor
                + Notoriety * _balance.TributeNotorietyFactor * (rank / 5f);
            tribute *= Archetypes.TributeMultiplier(record.Archetype);
            tribute *= _balance.DifficultyScale;
            // A PactId counts only while the pact still exists, the same check CreateEncounter and
            // TributeFactors use.
            if (!string.IsNullOrEmpty(record.PactId) && _state.FindPact(record.PactId) != null)
                tribute *= _balance.PactTributeMultiplier;
            // Scar multipliers compound: Scarred, Burn Mark and Oathbreaker together give 1.15 ×
            // 1.10 × 1.10 ≈ 1.39×.
            if (record.HasScar(ScarKind.Scarred)) tribute *= 1.15f;
            if (record.HasScar(ScarKind.BurnMark)) tribute *= 1.10f;
            if (record.HasScar(ScarKind.Oathbreaker)) tribute *= 1.10f;
            return Math.Max(25f, Guard.RoundMoney(tribute));
        }

        public float BribeFor(CustomerRecord record)
        {
            if (record == null) return 0;
            // Rank is passed floored at 0, not at 1 as TributeFor does; notoriety, difficulty and
            // the cap all come from balance.
            return Mechanics.BribeAmount(_balance.BribeBaseAmount, _balance.BribeRankStep, Math.Max(0, record.Rank), Notoriety, _balance.BribeHeatFactor, _balance.DifficultyScale, _balance.BribeCap);
        }

        /// <summary>
        /// Starts from the base chance and adds relationship × bonus. It subtracts the rank penalty
        /// once per rank above I, adds the archetype bonus and fixed adjustments for Iron Jaw,
        /// heavy addiction and Cowed status, then clamps to the configured bounds. For example,
        /// rank III with Iron Jaw loses 2 × ThreatenRankPenalty plus a further 0.15.
        /// </summary>
        public float ThreatChance(CustomerRecord record)
        {
            if (record == null) return 0;
            float chance = _balance.ThreatenBaseChance;
            chance += record.Profile.Relationship * _balance.ThreatenRelationshipBonus;
            chance -= (Math.Max(1, record.Rank) - 1) * _balance.ThreatenRankPenalty;
            chance += Archetypes.IntimidationBonus(record.Archetype);
            if (record.HasScar(ScarKind.IronJaw)) chance -= 0.15f;
            if (record.Profile.Addiction >= 0.7f) chance += 0.05f;
            if (record.Status == OppStatus.Cowed) chance += 0.10f;
            return Guard.Clamp(chance, _balance.ThreatenMinChance, _balance.ThreatenMaxChance);
        }

        /// <summary>
        /// Both wrappers share one check: CanTurn keeps only the verdict, TruceBlocker only the
        /// reason text, which is "available" when a truce is allowed.
        /// </summary>
        public bool CanTurn(CustomerRecord record) => TruceAvailable(record, out _);
        public string TruceBlocker(CustomerRecord record) { TruceAvailable(record, out var why); return why; }

        /// <summary>
        /// Checks run in a fixed order and the first failure names the blocker, so only one reason
        /// is reported even when several apply.
        /// </summary>
        private bool TruceAvailable(CustomerRecord record, out string blocker)
        {
            if (record == null || record.Rank == 0) { blocker = "not an opp"; return false; }
            if (record.Status != OppStatus.Active && record.Status != OppStatus.Cowed && record.Status != OppStatus.Pacified)
            { blocker = "not available"; return false; }
            if (record.Profile.Relationship < 0.55f) { blocker = "relationship below 55%"; return false; }
            if (record.Rank > 3) { blocker = "rank above III"; return false; }
            if (record.TimesKilled > 0) { blocker = "you killed them"; return false; }
            if (record.HasScar(ScarKind.TwiceBetrayed)) { blocker = "Twice Betrayed scar"; return false; }
            // Measured from CreatedDay against the last ticked day: a record created on day 10 can
            // be offered a truce once LastDay reaches 12.
            if (_state.LastDay - record.CreatedDay < 2)
            { blocker = "too soon after they turned"; return false; }
            blocker = "available";
            return true;
        }

        /// <summary>
        /// Burn Mark or Oathbreaker set decay to zero, so that record's grudges shrink only through
        /// Relief or by being cleared.
        /// </summary>
        public float GrudgeDecayFor(CustomerRecord record)
        {
            if (record == null) return 0;
            float decay = _balance.GrudgeDecayPerDay * Archetypes.DecayMultiplier(record.Archetype);
            if (record.HasScar(ScarKind.BurnMark) || record.HasScar(ScarKind.Oathbreaker)) decay = 0f;
            return decay;
        }

        /// <summary>
        /// Missing Ear adds one person to the configured rumour reach.
        /// </summary>
        public int RumorReachFor(CustomerRecord record)
        {
            if (record == null) return 0;
            return _balance.RumorTargets + (record.HasScar(ScarKind.MissingEar) ? 1 : 0);
        }

        /// <summary>
        /// Loose Lips and an ignored demand compound: together 1.5 × 1.35 = 2.025 times the base
        /// loss.
        /// </summary>
        public float RumorDamageFor(CustomerRecord record, bool ignored)
        {
            if (record == null) return 0;
            float damage = _balance.RumorRelationshipLoss;
            if (record.HasScar(ScarKind.LooseLips)) damage *= 1.5f;
            if (ignored) damage *= 1.35f;
            return damage;
        }

        /// <summary>
        /// Oathbreaker halves how much grudge a gift relieves; SendGift multiplies by this.
        /// </summary>
        public float GiftReliefScale(CustomerRecord record)
        {
            if (record == null) return 1f;
            return record.HasScar(ScarKind.Oathbreaker) ? 0.5f : 1f;
        }

        /// <summary>
        /// The floor is at least 1, and Scarred or Deathmarked raise it to 2. TryBirth, AddScar and
        /// SanitizeLoaded use it to keep rank from falling below the scars a record carries.
        /// </summary>
        public int RankFloorFor(CustomerRecord record)
        {
            int floor = 1;
            if (record == null) return floor;
            if (record.HasScar(ScarKind.Scarred)) floor = Math.Max(floor, 2);
            if (record.HasScar(ScarKind.Deathmarked)) floor = Math.Max(floor, 2);
            return floor;
        }

        public List<string> TributeFactors(CustomerRecord record)
        {
            // Itemises only the multipliers of TributeFor that differ from ×1 by more than 0.001,
            // for display. The base, spend and notoriety terms are not listed.
            var list = new List<string>();
            if (record == null) return list;
            float arch = Archetypes.TributeMultiplier(record.Archetype);
            if (Math.Abs(arch - 1f) > 0.001f) list.Add(Archetypes.Name(record.Archetype) + " " + Mechanics.Multiplier(arch));
            if (Math.Abs(_balance.DifficultyScale - 1f) > 0.001f) list.Add("difficulty " + Mechanics.Multiplier(_balance.DifficultyScale));
            if (!string.IsNullOrEmpty(record.PactId) && _state.FindPact(record.PactId) != null) list.Add("blood pact " + Mechanics.Multiplier(_balance.PactTributeMultiplier));
            if (record.HasScar(ScarKind.Scarred)) list.Add("Scarred +" + Mechanics.Percent(0.15f));
            if (record.HasScar(ScarKind.BurnMark)) list.Add("Burn Mark +" + Mechanics.Percent(0.10f));
            if (record.HasScar(ScarKind.Oathbreaker)) list.Add("Oathbreaker +" + Mechanics.Percent(0.10f));
            return list;
        }

        public float Notoriety => _state.Notoriety;

        public string NotorietyLabel()
        {
            // Five bands of 20 points: 19.9 is Cold, 20 is Noticed, and 80 or more is Legend.
            float n = _state.Notoriety;
            if (n < 20) return "Cold";
            if (n < 40) return "Noticed";
            if (n < 60) return "Talked About";
            if (n < 80) return "Feared";
            return "Legend";
        }

        public float GrudgeScore(CustomerRecord record) => record == null ? 0 : record.GrudgeScore(_balance);

        /// <summary>
        /// Rank 0 reads Watching whatever the status. Dead records show their ReturnDay, and
        /// pacified records with no end day (PacifiedUntilDay below 0) read Dormant.
        /// </summary>
        public string StatusLabel(CustomerRecord record)
        {
            if (record == null) return "";
            if (record.Rank == 0) return "Watching";
            switch (record.Status)
            {
                case OppStatus.Active: return record.IsPolice ? "Rank " + Text.Roman(record.Rank) + " — " + Archetypes.PoliceRankTitle(record.Rank) : Text.RankLine(record);
                case OppStatus.Cowed: return "Cowed until Day " + record.CowedUntilDay;
                case OppStatus.Pacified: return record.PacifiedUntilDay >= 0 ? "Pacified until Day " + record.PacifiedUntilDay : "Dormant";
                case OppStatus.Turned: return "Contact";
                case OppStatus.Dead: return "Dead — returns Day " + record.ReturnDay;
                case OppStatus.Retired: return "Cut loose";
                default: return "Watching";
            }
        }

        // ---------------------------------------------------------------
        // Observations from the shell
        // ---------------------------------------------------------------

        /// <summary>
        /// Registers a known customer (or refreshes their profile). This alone
        /// may create a grudge: losing a lot of relationship with nothing
        /// obvious happening in your sight is a strong signal.
        /// </summary>
        public void ObserveCustomer(CustomerProfile profile, int day, bool fromDeal = false)
        {
            // Records need a non-empty id. A blank name is filled and the three ratios are clamped
            // on the caller's profile before use, so values stored below are already in range.
            if (profile == null || string.IsNullOrEmpty(profile.Id)) return;
            if (string.IsNullOrEmpty(profile.Name)) profile.Name = "Unnamed customer";
            profile.Relationship = Guard.Clamp(profile.Relationship, 0, 1);
            profile.RawRelationship = Guard.Clamp(profile.RawRelationship, 0, 5);
            profile.Addiction = Guard.Clamp(profile.Addiction, 0, 1);

            var record = _state.Find(profile.Id);
            // A first sighting stores profile.Copy() rather than the caller's object. No drop can
            // be measured yet, so LastKnownRelationship starts at the current value and only
            // TryBirth runs.
            if (record == null)
            {
                record = new CustomerRecord
                {
                    Profile = profile.Copy(),
                    Archetype = profile.IsPolice ? Archetype.Badge : Archetypes.Derive(profile),
                    CreatedDay = day,
                    LastKnownRelationship = profile.Relationship,
                };
                _state.Records.Add(record);
                Dirty = true;
                TryBirth(record, day);
                return;
            }

            // Relationship drops are charged only to records still in play, not dead, retired or
            // turned.
            if (record.Status != OppStatus.Dead && record.Status != OppStatus.Retired && record.Status != OppStatus.Turned)
            {
                float drop = record.LastKnownRelationship - profile.Relationship;
                // A drop must exceed the tolerance, happen outside a deal and be the first charge
                // of that day. Deals, robberies and resolutions also set LastRelationshipDay, so a
                // same-day drop they already explain is not charged again.
                if (!fromDeal && drop > _balance.RelationshipDropTolerance && record.LastRelationshipDay != day)
                {
                    record.LastRelationshipDay = day;
                    // A drop within a day of a clean deal is read as gouging, anything else as
                    // neglect. For example, a 0.05 drop gives 0.05 × 300 = 15 before the
                    // archetype's price factor; the result is clamped to 3..GougeSeverity and then
                    // scaled by difficulty.
                    if (day - record.LastCleanDealDay <= 1)
                    {
                        float severity = Guard.Clamp(drop * 300f * Archetypes.PriceSensitivity(record.Archetype), 3f, _balance.GougeSeverity) * _balance.DifficultyScale;
                        AddGrudge(record, GrudgeKind.Gouged, severity, day, null);
                    }
                    else
                    {
                        // Neglect uses 250 per unit of drop, and the archetype factor is applied
                        // after the clamp, so that factor can carry the result past
                        // NeglectSeverity.
                        float severity = Guard.Clamp(drop * 250f, 3f, _balance.NeglectSeverity) * Archetypes.NeglectSensitivity(record.Archetype) * _balance.DifficultyScale;
                        AddGrudge(record, GrudgeKind.Neglected, severity, day, null);
                    }
                }
            }

            // Compared before the copy below so only real changes mark the state dirty. Small
            // float differences are ignored: $1 of spend, 0.0005 of relationship or addiction,
            // 0.002 of raw relationship.
            bool changed = record.Profile.Name != profile.Name ||
                           record.Profile.Drug != profile.Drug ||
                           record.Profile.Standards != profile.Standards ||
                           Math.Abs(record.Profile.WeeklySpend - profile.WeeklySpend) > 1f ||
                           Math.Abs(record.Profile.Relationship - profile.Relationship) > 0.0005f ||
                           Math.Abs(record.Profile.RawRelationship - profile.RawRelationship) > 0.002f ||
                           Math.Abs(record.Profile.Addiction - profile.Addiction) > 0.0005f ||
                           record.Profile.OrdersPerWeek != profile.OrdersPerWeek ||
                           record.Profile.CompletedDeliveries != profile.CompletedDeliveries;
            record.Profile.Name = profile.Name;
            record.Profile.Drug = profile.Drug;
            record.Profile.Standards = profile.Standards;
            record.Profile.Affinity = profile.Affinity;
            record.Profile.Addiction = profile.Addiction;
            record.Profile.Relationship = profile.Relationship;
            record.Profile.RawRelationship = profile.RawRelationship;
            record.Profile.WeeklySpend = profile.WeeklySpend;
            record.Profile.OrdersPerWeek = profile.OrdersPerWeek;
            record.Profile.CompletedDeliveries = profile.CompletedDeliveries;
            record.Profile.Day = day;
            record.Profile.IsPolice = profile.IsPolice;
            if (profile.IsPolice && record.Archetype != Archetype.Badge) record.Archetype = Archetype.Badge;
            // Refreshed on every sighting, so each drop is measured against the previous sighting,
            // not the first one.
            record.LastKnownRelationship = profile.Relationship;
            if (changed) Dirty = true;
            TryBirth(record, day);
        }

        /// <summary>A handover happened. This is the strongest signal the engine gets.</summary>
        public void ObserveDeal(DealObservation deal, int day)
        {
            // Stamps the caller's observation with the day, then runs the main overload.
            if (deal != null) deal.Day = day;
            ObserveDeal(deal);
        }

        public void ObserveDeal(DealObservation deal)
        {
            // Unknown customers are not created here; they produce a silent warning event, so
            // ObserveCustomer must register them first.
            if (deal == null || string.IsNullOrEmpty(deal.CustomerId)) return;
            var record = _state.Find(deal.CustomerId);
            if (record == null)
            {
                _events.Add(new EngineEvent { Kind = EngineEventKind.Warning, Text = "Saw a deal for an unknown customer; ignored.", Toast = false });
                return;
            }
            // A handover not made by the player changes nothing, not even the deal count.
            if (!deal.HandoverByPlayer) return;
            record.LastDealDay = deal.Day;
            record.LastRelationshipDay = deal.Day;
            _state.Stats.DealsSeen++;
            Dirty = true;

            // A cancelled deal's severity grows with weekly spend: $750 a week gives 0.7 + 0.5 =
            // 1.2 × StiffedSeverity, topping out at 1.7× from $1,500.
            if (deal.Cancelled)
            {
                float severity = _balance.StiffedSeverity * (0.7f + Guard.Clamp(record.Profile.WeeklySpend / 1500f, 0, 1f)) * _balance.DifficultyScale;
                AddGrudge(record, GrudgeKind.Stiffed, severity, deal.Day, null);
                TryBirth(record, deal.Day);
                return;
            }

            bool recordedPrimaryGrievance = false;
            // Short weight is charged only when a match above 0 was reported and it falls below
            // the tolerance. For example, a match of 0.8 gives a shortfall of 0.2, noted as "20%
            // short".
            if (deal.QuantityMatch > 0 && deal.QuantityMatch < _balance.ShortchangeTolerance)
            {
                float shortfall = Guard.Clamp(1f - deal.QuantityMatch, 0, 1);
                float severity = shortfall * _balance.ShortchangeSeverity * Archetypes.QuantitySensitivity(record.Archetype) * _balance.DifficultyScale;
                int percent = (int)Math.Round(shortfall * 100f);
                AddGrudge(record, GrudgeKind.Shortchanged, severity, deal.Day, percent + "% short");
                recordedPrimaryGrievance = true;
            }

            // The quality gap is counted in grades and clamped to 0..4: required 3 with lowest 1
            // gives 2 × QualitySeverity before the archetype and difficulty factors. One deal can
            // be charged both short weight and cut product.
            int below = Guard.Clamp(deal.RequiredQuality - deal.LowestQuality, 0, 4);
            if (below > 0)
            {
                float severity = _balance.QualitySeverity * below * Archetypes.QualitySensitivity(record.Archetype) * _balance.DifficultyScale;
                AddGrudge(record, GrudgeKind.CutProduct, severity, deal.Day, Text.DrugLabel(deal.Drug));
                recordedPrimaryGrievance = true;
            }

            // Gouging is inferred from a deal only when it produced no other grievance, so one bad
            // deal is not charged twice.
            if (!recordedPrimaryGrievance && deal.RelationshipDrop > _balance.RelationshipDropTolerance)
            {
                float severity = Guard.Clamp(deal.RelationshipDrop * 300f * Archetypes.PriceSensitivity(record.Archetype), 3f, _balance.GougeSeverity) * _balance.DifficultyScale;
                AddGrudge(record, GrudgeKind.Gouged, severity, deal.Day, null);
                recordedPrimaryGrievance = true;
            }

            // A clean deal relieves every grudge by GoodDealRelief and records the day, which
            // later makes ObserveCustomer read a drop as gouging. Hinted stays set only if a
            // grudge survives, and the event toasts only when there was a grudge before.
            if (!recordedPrimaryGrievance)
            {
                bool hadGrudge = record.GrudgeScore(_balance) > 0;
                Relief(record, _balance.GoodDealRelief);
                record.LastCleanDealDay = deal.Day;
                record.Hinted = record.GrudgeScore(_balance) > 0;
                record.AddMemory(deal.Day, "Day " + deal.Day.ToString(CultureInfo.InvariantCulture) + " — you delivered clean. They noticed you looked out for them.", false, _balance);
                _events.Add(new EngineEvent { Kind = EngineEventKind.GoodDeal, RecordId = record.Id, Text = record.Name + " noticed you looked out for them.", Toast = hadGrudge });
            }

            TryBirth(record, deal.Day);
        }

        /// <summary>
        /// The player held a customer up at gunpoint. The take is capped by the
        /// cash they had; repeated robberies push an opp up a rank.
        /// </summary>
        public ResolutionResult ObserveRobbery(RobberyObservation robbery)
        {
            var result = new ResolutionResult { Title = "Robbed at gunpoint" };
            // Takes under a cent are rejected before anything is recorded.
            if (robbery == null || robbery.AmountTaken < 0.01f)
            {
                result.Accepted = false;
                result.Narrative = "Nothing changed hands.";
                return result;
            }

            int day = robbery.Day;
            // Both figures are clamped to 0..1,000,000 and the take is capped at the cash the
            // victim held: asking $500 of someone holding $300 records $300.
            float available = Guard.Clamp(robbery.CashOnHand, 0, 1000000f);
            float taken = Guard.Clamp(robbery.AmountTaken, 0, 1000000f);
            taken = Math.Min(taken, available);
            if (taken < 0.01f)
            {
                result.Accepted = false;
                result.Narrative = "Nothing changed hands.";
                return result;
            }

            var record = _state.Find(robbery.CustomerId);
            // OncePerDay blocks only a second robbery of the same known record on the same day;
            // robberies of strangers are never limited.
            if (record != null && robbery.OncePerDay && record.LastRobbedDay == day)
            {
                result.Accepted = false;
                result.Narrative = record.Name + " has already been robbed today.";
                return result;
            }

            result.Effects.Add(new Effect { Kind = EffectKind.Cash, Amount = taken, Text = "robbery" });
            // A stranger counts in the stats and adds 6 heat, but no record is created.
            if (record == null)
            {
                result.Narrative = Text.RobberyNarrative(null, taken, _rng);
                result.LogLine = "Robbed a stranger at gunpoint for " + Text.Money(taken) + ".";
                _state.Stats.Robberies++;
                _state.Stats.CashRobbed += taken;
                AddHeat(6);
                RecomputeNotoriety();
                Dirty = true;
                return result;
            }

            record.LastRobbedDay = day;
            // Dead or retired victims add to stats and heat but take no grudge, no relationship
            // loss and no rank.
            if (record.Status == OppStatus.Dead || record.Status == OppStatus.Retired)
            {
                result.Narrative = Text.RobberyNarrative(record, taken, _rng);
                result.LogLine = "Robbed " + record.Name + " at gunpoint for " + Text.Money(taken) + ".";
                _state.Stats.Robberies++;
                _state.Stats.CashRobbed += taken;
                AddHeat(6);
                RecomputeNotoriety();
                Dirty = true;
                return result;
            }

            int rankBefore = record.Rank;
            record.Robberies++;
            _state.Stats.Robberies++;
            _state.Stats.CashRobbed += taken;
            // share is the fraction of the victim's cash taken; 95% or more adds " — all of it" to
            // the grudge note.
            float share = available > 0.01f ? Guard.Clamp(taken / available, 0f, 1f) : 0f;
            float severity = Mechanics.RobberySeverity(taken, available, _balance.RobberyBaseSeverity, _balance.RobberyShareSeverity, Archetypes.PriceSensitivity(record.Archetype), _balance.DifficultyScale, _balance.MaxGrudgeSeverity);
            AddGrudge(record, GrudgeKind.Robbed, severity, day, Text.Money(taken) + (share >= 0.95f ? " — all of it" : ""));

            float relationship = Math.Max(0, record.Profile.Relationship - _balance.RobberyRelationshipLoss);
            record.Profile.Relationship = relationship;
            // Raw relationship runs 0–5, so the same loss is multiplied by 5 to match the 0–1
            // drop.
            record.Profile.RawRelationship = Math.Max(0, record.Profile.RawRelationship - _balance.RobberyRelationshipLoss * 5f);
            record.LastKnownRelationship = relationship;
            record.LastRelationshipDay = day;
            result.Effects.Add(new Effect { Kind = EffectKind.Relationship, RecordId = record.Id, Amount = -_balance.RobberyRelationshipLoss, Text = "robbery" });

            // If AddGrudge already raised the rank (betrayal of a pacified opp, or birth from rank
            // 0), the robbery count starts over. Otherwise a ranked opp ranks up once
            // RobberiesPerRank robberies have built up.
            if (record.Rank > rankBefore) record.Robberies = 0;
            else if (record.Rank > 0 && record.Robberies >= _balance.RobberiesPerRank)
            {
                record.Robberies = 0;
                RankUp(record, day, "was robbed again");
            }

            result.Narrative = Text.RobberyNarrative(record, taken, _rng);
            result.LogLine = "Robbed " + record.Name + " at gunpoint for " + Text.Money(taken) + ".";
            _events.Add(new EngineEvent { Kind = EngineEventKind.Robbery, RecordId = record.Id, Text = record.Name + " remembers the gun in their face.", SubText = Text.Money(taken) + " taken at gunpoint · " + (record.Rank > 0 ? "Rank " + Text.Roman(record.Rank) : "keeping count"), Toast = false });
            AddHeat(6);
            Log(day, "Robbed " + record.Name + " at gunpoint for " + Text.Money(taken) + ".", "robbery");
            RecomputeNotoriety();
            Dirty = true;
            return result;
        }

        /// <summary>
        /// Keeps a weapon tied specifically to this opp.
        /// </summary>
        public bool AssignWeapon(string customerId, string weaponId, string weaponName, int day)
        {
            // Only ranked opps still in play can carry a weapon.
            var record = _state.Find(customerId);
            if (record == null || record.Rank <= 0) return false;
            if (record.Status == OppStatus.Dead || record.Status == OppStatus.Retired || record.Status == OppStatus.Turned) return false;
            if (string.IsNullOrEmpty(weaponId)) return false;
            string id = weaponId.Length > 128 ? weaponId.Substring(0, 128) : weaponId;
            string name = weaponName ?? "";
            if (name.Length > 80) name = name.Substring(0, 80);
            // Returns false when nothing would change. Because WeaponRank is compared with the
            // current rank, re-assigning the same weapon after a rank-up is accepted and re-stamps
            // the rank.
            if (record.WeaponId == id && record.WeaponName == name && record.WeaponRank == record.Rank) return false;
            record.WeaponId = id;
            record.WeaponName = name;
            record.WeaponRank = record.Rank;
            // A day of 0 or less records the weapon without a memory line.
            if (day > 0) record.AddMemory(day, "Started carrying a " + (name.Length > 0 ? name : id) + ".", false, _balance);
            Dirty = true;
            return true;
        }

        public bool ClearWeapon(string customerId)
        {
            // Works on any record, ranked or not, and returns false when there is nothing to
            // clear.
            var record = _state.Find(customerId);
            if (record == null) return false;
            if (string.IsNullOrEmpty(record.WeaponId) && record.WeaponRank == 0) return false;
            record.WeaponId = "";
            record.WeaponName = "";
            record.WeaponRank = 0;
            Dirty = true;
            return true;
        }

        /// <summary>A customer died. Revivable opps come back on a later day.</summary>
        public void ObserveDeath(string customerId, int day, int reviveDays)
        {
            // Only records still in play can die. A second death report while Dead is ignored, so
            // kills are not counted twice.
            var record = _state.Find(customerId);
            if (record == null || record.Status == OppStatus.Dead || record.Status == OppStatus.Retired || record.Status == OppStatus.Turned) return;

            // Open demands are closed first so no encounter outlives the death.
            CloseEncounters(record.Id, "They died before the bill came due.");
            record.TimesKilled++;
            _state.Stats.Kills++;
            Dirty = true;

            if (record.Rank == 0)
            {
                // Killing someone who never owed you anything still makes them
                // an opp, and they come back.
                record.Rank = 2;
                record.Status = OppStatus.Dead;
                record.CreatedDay = day;
                record.Epithet = Text.Epithet(record, _rng, UsedEpithets(record));
                record.Vendetta = VendettaKind.Obsession;
                record.Hinted = true;
                AddScar(record, ScarKind.Deathmarked, day);
                _state.Stats.OppsBorn++;
                record.AddMemory(day, "You killed me before I ever had a name for you.", true, _balance);
                _events.Add(new EngineEvent { Kind = EngineEventKind.OppBorn, RecordId = record.Id, Text = record.Name + " died with your name in their mouth. That is how legends start.", Toast = true });
            }
            else
            {
                // A ranked opp gains one rank, capped at MaxRank. The first death leaves Scarred
                // and later ones Burn Mark, which also stops grudge decay. Rank IV or above brings
                // Iron Jaw through ApplyRankScars.
                bool scarred = record.HasScar(ScarKind.Scarred);
                record.Rank = Math.Min(_balance.MaxRank, record.Rank + 1);
                record.Status = OppStatus.Dead;
                if (!scarred) AddScar(record, ScarKind.Scarred, day);
                else AddScar(record, ScarKind.BurnMark, day);
                ApplyRankScars(record, day);
                record.Vendetta = VendettaKind.Obsession;
                record.AddMemory(day, "You killed me. I got better.", true, _balance);
                _events.Add(new EngineEvent { Kind = EngineEventKind.Warning, RecordId = record.Id, Text = record.Name + " is dead. Rank " + Text.Roman(record.Rank) + " — " + Archetypes.RankTitle(record.Rank) + ".", Toast = true });
            }

            // reviveDays is clamped to 1..30: dying on day 10 with 3 gives ReturnDay 13. The
            // record is due that day, and its next encounter is ReturnFromDeath.
            record.ReturnDay = day + Guard.Clamp(reviveDays, 1, 30);
            record.NextMoveDay = record.ReturnDay;
            record.AwaitingReturnEncounter = true;
            record.PacifiedUntilDay = -1;
            record.CowedUntilDay = -1;
            // A dying partner ends any pact; the survivor gets only a memory, unlike a turn or
            // cut-loose, which escalates them.
            DissolvePact(record, day, "died");
            Log(day, record.Name + " was killed. They will be back.", "death");
            RecomputeNotoriety();
        }


        /// <summary>
        /// An officer incident is reputation evidence, separate from shakedown
        /// profit. He is not necessarily a shakedown customer until a grudge or
        /// later bribe says otherwise.
        /// </summary>
        public CustomerRecord ObserveOfficer(OfficerObservation observation)
        {
            // Returns null without an id; the day is floored at 0.
            if (observation == null || string.IsNullOrEmpty(observation.OfficerId)) return null;
            int day = Math.Max(0, observation.Day);
            string officerName = string.IsNullOrEmpty(observation.Name) ? "An officer" : observation.Name;
            var record = _state.Find(observation.OfficerId);
            // An unseen officer is registered as a police record with standards 3 and the observed
            // relationship. The placeholder name is used only when no name was observed.
            if (record == null)
            {
                var profile = new CustomerProfile { Id = observation.OfficerId, Name = officerName, Drug = "", Standards = 3, Relationship = Guard.Clamp(observation.Relationship, 0, 1), RawRelationship = Guard.Clamp(observation.RawRelationship, 0, 5), IsPolice = true, Day = day };
                record = new CustomerRecord { Profile = profile, Archetype = Archetype.Badge, CreatedDay = day, LastKnownRelationship = profile.Relationship };
                _state.Records.Add(record);
                Dirty = true;
            }
            // The police flag and Badge archetype are forced every time, so a record first seen as
            // a customer becomes an officer record.
            record.Profile.IsPolice = true;
            record.Archetype = Archetype.Badge;
            if (!string.IsNullOrEmpty(observation.Name)) record.Profile.Name = observation.Name;

            GrudgeKind memoryKind;
            float severity;
            string detail;

            // Each incident picks a grudge kind and its configured severity. A kill adds to
            // TimesKilled, and a taken bribe counts as a settlement and adds to TotalPaid.
            switch (observation.Kind)
            {
                case OfficerIncident.Killed:
                    memoryKind = GrudgeKind.DefiedOfficer;
                    severity = _balance.OfficerKillSeverity;
                    detail = "an officer died";
                    record.TimesKilled++;
                    break;
                case OfficerIncident.Assaulted:
                    memoryKind = GrudgeKind.DefiedOfficer;
                    severity = _balance.OfficerAssaultSeverity;
                    detail = "an officer went down";
                    break;
                case OfficerIncident.BribeTaken:
                    memoryKind = GrudgeKind.Bribed;
                    severity = _balance.BribeTakenSeverity;
                    detail = Text.Money(observation.Amount);
                    record.LastTribute = Math.Max(0, observation.Amount);
                    record.TimesSettled++;
                    record.TotalPaid += Math.Max(0, observation.Amount);
                    break;
                default:
                    memoryKind = GrudgeKind.DefiedOfficer;
                    severity = _balance.BribeRefusedSeverity;
                    detail = "he had to arrest you";
                    break;
            }

            // AddGrudge can make the officer a ranked opp through TryBirth. ActiveOppCount skips
            // police, so ranked officers never fill the customer cap, though a full cap still
            // blocks their birth.
            AddGrudge(record, memoryKind, severity, day, detail);
            record.LastRelationshipDay = day;
            // Every incident other than a taken bribe counts as defiance, which can end a paid
            // peace and rank the officer up.
            if (observation.Kind != OfficerIncident.BribeTaken) NoteOfficerDefiance(record, day);
            _events.Add(new EngineEvent { Kind = EngineEventKind.Warning, RecordId = record.Id, Text = observation.Kind == OfficerIncident.BribeTaken ? record.Name + " took your money and put your name in a different book." : record.Name + " is keeping count of you.", SubText = Text.GrudgeName(memoryKind), Toast = false });
            Log(day, record.Name + " logged a " + Text.GrudgeName(memoryKind) + " grudge.", "police");
            Dirty = true;
            return record;
        }

        public ResolutionResult PayBribe(string officerId, float cost, int day, float playerCash)
        {
            var result = new ResolutionResult { Title = "Bribed" };
            var record = _state.Find(officerId);
            // Guards leave state untouched: a missing record, a price under $1, or cash short of
            // the price.
            if (record == null) { result.Accepted = false; result.Narrative = "That officer is not on your books any more."; return result; }
            float price = Guard.Clamp(cost, 0, 1000000f);
            if (price < 1f) { result.Accepted = false; result.Narrative = "He did not name a price."; return result; }
            if (playerCash < price) { result.Accepted = false; result.Title = "Not enough cash"; result.Narrative = "You do not have " + Text.Money(price) + " on you."; return result; }
            // Money moves only as effects in the result; the engine holds no cash of its own.
            result.Effects.Add(new Effect { Kind = EffectKind.Cash, RecordId = record.Id, Amount = -price, Text = "bribe" });
            result.Effects.Add(new Effect { Kind = EffectKind.Relationship, RecordId = record.Id, Amount = _balance.TributeRelationshipGain, Text = "bribe" });
            _state.Stats.BribesPaid++;
            _state.Stats.CashPaid += price;
            record.LastTribute = price;
            record.TotalPaid += price;
            record.TimesSettled++;
            record.LastMoveDay = day;
            record.AddMemory(day, "Day " + day.ToString(CultureInfo.InvariantCulture) + " — you paid " + Text.Money(price) + " and he put the cuffs away. He will remember the price.", true, _balance);
            // The payment is itself kept as a Bribed grudge, so bribing keeps the officer counting
            // rather than clearing him.
            AddGrudge(record, GrudgeKind.Bribed, _balance.BribeTakenSeverity, day, Text.Money(price));
            record.LastRelationshipDay = day;
            // A ranked officer is pacified for PacifiedDays and not due until the day after it
            // ends. Paid on day 20 with 3 days, he is pacified through day 23 and next due on day
            // 24.
            if (record.Rank > 0)
            {
                record.Status = OppStatus.Pacified;
                record.PacifiedUntilDay = day + _balance.PacifiedDays;
                record.CowedUntilDay = -1;
                record.NextMoveDay = day + _balance.PacifiedDays + 1;
            }
            result.Narrative = Text.BribePaid(record, price);
            result.LogLine = "Bribed " + record.Name + " " + Text.Money(price) + ".";
            _events.Add(new EngineEvent { Kind = EngineEventKind.Resolved, RecordId = record.Id, Text = record.Name + " took " + Text.Money(price) + " and looked the other way.", Toast = false });
            Log(day, "Bribed " + record.Name + " for " + Text.Money(price) + ".", "police");
            RecomputeNotoriety();
            Dirty = true;
            return result;
        }

        public void RefuseBribe(string officerId, int day)
        {
            var record = _state.Find(officerId);
            if (record == null) return;
            AddGrudge(record, GrudgeKind.DefiedOfficer, _balance.BribeRefusedSeverity, day, "he had to arrest you");
            record.LastRelationshipDay = day;
            _events.Add(new EngineEvent { Kind = EngineEventKind.Warning, RecordId = record.Id, Text = record.Name + " put the cuffs on instead of taking the money.", Toast = false });
            NoteOfficerDefiance(record, day);
            Log(day, record.Name + " made the arrest after the price was refused.", "police");
            Dirty = true;
        }

        private void NoteOfficerDefiance(CustomerRecord record, int day)
        {
            // Only police records are counted here.
            if (record == null || !record.IsPolice) return;
            // Fresh defiance ends a paid peace at once, even before the pacified window closes.
            if (record.Status == OppStatus.Pacified && record.Rank > 0)
            {
                record.Status = OppStatus.Active;
                record.PacifiedUntilDay = -1;
                record.AddMemory(day, "The money was for the last arrest. This is a new one.", true, _balance);
            }
            record.Defiance++;
            if (record.Rank <= 0) return;
            // The threshold grows with rank: with DefiancePerRank at 3, a rank-II officer ranks up
            // at 5 defiance. RankUp resets the count.
            int needed = _balance.DefiancePerRank + record.Rank;
            if (record.Defiance >= needed) RankUp(record, day, "would not stay down");
        }

        // ---------------------------------------------------------------
        // The day tick
        // ---------------------------------------------------------------

        public void TickDay(int day, float playerCash)
        {
            // The two-argument form always allows automatic encounters.
            TickDay(day, playerCash, true);
        }

        /// <summary>UI-safe tick. When automatic encounters are disabled, watched
        /// grudges still decay and move to Rank, and existing opps can have
        /// timers/pacts advance — but the game never starts a modal encounter by
        /// itself.</summary>
        public void TickDay(int day, float playerCash, bool allowAutomaticEncounters)
        {
            // A day at or before the last ticked day is ignored, so repeated calls for one day do
            // nothing. Skipped days are not replayed: decay runs once per call, however many days
            // passed.
            if (day <= _state.LastDay) return;
            _state.LastDay = day;
            Dirty = true;

            // Per record: decay, then timers, then birth for rank 0, so a grudge that decays below
            // the threshold this tick no longer births.
            for (int i = 0; i < _state.Records.Count; i++)
            {
                var record = _state.Records[i];
                Decay(record, day);
                AdvanceStatus(record, day);
                if (record.Rank == 0) TryBirth(record, day);
            }

            // Expiry runs before a new encounter is chosen, so an encounter lapsing today frees
            // the slot for the next due opp in the same tick.
            ExpirePending(day, playerCash);
            // Pacts are tried only on days that are multiples of PactCheckEveryDays.
            if (_balance.EnableBloodPacts && day % _balance.PactCheckEveryDays == 0) TryFormPact(day);
            if (allowAutomaticEncounters && PendingEncounter == null)
            {
                var due = NextDue(day);
                if (due != null) CreateEncounter(due, day, playerCash);
            }

            // Housekeeping runs last so notoriety reflects every change made this tick.
            RecomputeNotoriety();
            TrimLog();
            PruneWatched();
        }

        private void Decay(CustomerRecord record, int day)
        {
            // Each grudge loses the record's daily decay. Betrayed grudges fade at 60% of the
            // rate, and any grudge at 0.5 or below is dropped. With a decay of 2, a Betrayed
            // grudge of 10 falls to 8.8.
            // A grudge-free active opp goes on to the dormancy step below even when relief, not
            // decay, cleared its grudges, and even when a scar stops its decay.
            if (record.Grudges.Count == 0 && record.Status != OppStatus.Active) return;
            float decay = GrudgeDecayFor(record);
            if (decay <= 0f && record.Grudges.Count > 0) return;
            for (int i = record.Grudges.Count - 1; i >= 0; i--)
            {
                var g = record.Grudges[i];
                float rate = g.Kind == GrudgeKind.Betrayed ? 0.6f : 1f;
                g.Severity -= decay * rate;
                if (g.Severity <= 0.5f) record.Grudges.RemoveAt(i);
            }
            // An active opp whose grudges are all gone goes dormant: pacified with no end day,
            // so AdvanceStatus never lapses it, and not due for 30 days.
            if (record.Rank > 0 && record.Status == OppStatus.Active && record.Grudges.Count == 0)
            {
                record.Status = OppStatus.Pacified;
                record.PacifiedUntilDay = -1;
                record.NextMoveDay = day + 30;
                record.AddMemory(day, "The anger cooled. The memory did not.", false, _balance);
            }
        }

        private void AdvanceStatus(CustomerRecord record, int day)
        {
            // Cowed ends on the first day after CowedUntilDay.
            if (record.Status == OppStatus.Cowed && day > record.CowedUntilDay)
            {
                record.Status = OppStatus.Active;
                record.CowedUntilDay = -1;
                record.AddMemory(day, "The fear wore off. They noticed you stopped being scary.", false, _balance);
            }
            // Only timed pacification lapses; dormant records with PacifiedUntilDay −1 stay
            // pacified.
            if (record.Status == OppStatus.Pacified && record.PacifiedUntilDay >= 0 && day > record.PacifiedUntilDay)
            {
                record.Status = OppStatus.Active;
                record.PacifiedUntilDay = -1;
                record.AddMemory(day, "The peace lapsed. They kept the receipt.", false, _balance);
                _events.Add(new EngineEvent { Kind = EngineEventKind.Warning, RecordId = record.Id, Text = record.Name + " has stopped being paid off.", Toast = false });
            }
            // A dead record comes back on its ReturnDay, due at once and flagged for a
            // ReturnFromDeath encounter. It gains Scarred if it lacks it, as a first killing at
            // rank 0 leaves only Deathmarked.
            if (record.Status == OppStatus.Dead && day >= record.ReturnDay)
            {
                record.Status = OppStatus.Active;
                record.Returns++;
                _state.Stats.Returns++;
                record.AwaitingReturnEncounter = true;
                record.NextMoveDay = day;
                if (!record.HasScar(ScarKind.Scarred)) AddScar(record, ScarKind.Scarred, day);
                record.AddMemory(day, "The grave did not hold. I came back for the rest.", true, _balance);
                _events.Add(new EngineEvent { Kind = EngineEventKind.Returned, RecordId = record.Id, Text = Text.Birth(EngineEventKind.Returned, record, ""), Toast = true });
                Log(day, record.Name + " came back from the dead.", "return");
            }
        }

        /// <summary>
        /// The rank-I-through-V customers whose move is due, highest rank first,
        /// then most overdue. O(n) per day.
        ///
        /// High ranks are not excluded: if the player has not paid or dealt
        /// within the interval, even Rank V customers come to collect.
        /// </summary>
        private CustomerRecord NextDue(int day)
        {
            // Requires only active, non-police and due. Unlike NextVisit and BeginEncounter, it
            // does not skip records with no grudge left or with relationship above the demand
            // ceiling.
            CustomerRecord winner = null;
            for (int i = 0; i < _state.Records.Count; i++)
            {
                var r = _state.Records[i];
                if (r.Rank == 0) continue;
                if (r.Status != OppStatus.Active) continue;
                if (r.IsPolice) continue;
                if (r.NextMoveDay > day) continue;
                if (winner == null || r.Rank > winner.Rank || (r.Rank == winner.Rank && r.NextMoveDay < winner.NextMoveDay))
                    winner = r;
            }
            return winner;
        }

        /// <summary>
        /// Finds one opp who is genuinely due, holds a grudge and is not above
        /// the demand relationship ceiling.
        /// </summary>
        public CustomerRecord NextVisit(int day)
        {
            // Returns null while an encounter is open. Otherwise it makes the same
            // rank-then-overdue choice as NextDue, but also requires a live grudge and
            // relationship at or below DemandRelationshipCeiling.
            if (PendingEncounter != null) return null;
            CustomerRecord winner = null;
            for (int i = 0; i < _state.Records.Count; i++)
            {
                var r = _state.Records[i];
                if (r.Rank == 0 || r.Status != OppStatus.Active) continue;
                if (r.IsPolice || r.NextMoveDay > day || r.GrudgeScore(_balance) <= 0) continue;
                if (r.Profile.Relationship > _balance.DemandRelationshipCeiling) continue;
                if (winner == null || r.Rank > winner.Rank || (r.Rank == winner.Rank && r.NextMoveDay < winner.NextMoveDay)) winner = r;
            }
            return winner;
        }

        /// <summary>Starts an encounter only for the given opp, and only if it is
        /// due. No automatic time passes.</summary>
        public Encounter BeginEncounter(string recordId, int day, float playerCash)
        {
            // Applies NextVisit's conditions to one record, then opens and returns its encounter;
            // null means a condition failed.
            if (PendingEncounter != null) return null;
            CustomerRecord target = _state.Find(recordId);
            if (target == null || target.Rank == 0 || target.Status != OppStatus.Active) return null;
            if (target.IsPolice) return null;
            if (target.NextMoveDay > day) return null; // not due yet, same as the normal tick
            if (target.GrudgeScore(_balance) <= 0) return null;
            if (target.Profile.Relationship > _balance.DemandRelationshipCeiling) return null;
            CreateEncounter(target, day, playerCash);
            return PendingEncounter;
        }

        public CustomerRecord NextPoliceVisit(int day)
        {
            // Police counterpart of NextVisit without the relationship ceiling. It only picks an
            // officer and opens no encounter.
            if (PendingEncounter != null) return null;
            CustomerRecord winner = null;
            for (int i = 0; i < _state.Records.Count; i++)
            {
                var r = _state.Records[i];
                if (r.Rank == 0 || r.Status != OppStatus.Active) continue;
                if (!r.IsPolice || r.NextMoveDay > day || r.GrudgeScore(_balance) <= 0) continue;
                if (winner == null || r.Rank > winner.Rank || (r.Rank == winner.Rank && r.NextMoveDay < winner.NextMoveDay)) winner = r;
            }
            return winner;
        }

        public bool PostponeVisit(string recordId, int day, int days)
        {
            // Sets the next move to at least one day after the given day, whatever NextMoveDay was
            // before, so it can also bring a visit forward.
            var r = _state.Find(recordId);
            if (r == null || r.Rank == 0) return false;
            r.NextMoveDay = day + Math.Max(1, days);
            Dirty = true;
            return true;
        }

        private void CreateEncounter(CustomerRecord record, int day, float playerCash)
        {
            // Defiance and failed threats are turned into rank first, so the kind and price below
            // use the new rank.
            MaybeRankUpFromDefiance(record, day);

            EncounterKind kind;
            string partners = "";
            // Kind precedence: a pending return beats a pact, and a pact beats rank. Rank V shakes
            // down, rank IV gives an ultimatum, anything lower makes a demand. The return flag is
            // used up here.
            if (record.AwaitingReturnEncounter)
            {
                kind = EncounterKind.ReturnFromDeath;
                record.AwaitingReturnEncounter = false;
            }
            else if (!string.IsNullOrEmpty(record.PactId) && _state.FindPact(record.PactId) != null)
            {
                kind = EncounterKind.BloodPact;
                partners = PartnerNames(record);
            }
            else if (record.Rank >= 5) kind = EncounterKind.Shakedown;
            else if (record.Rank >= 4) kind = EncounterKind.Ultimatum;
            else kind = EncounterKind.Demand;

            // The tribute is fixed now and stored as the Pay option's cost; ResolveInternal
            // charges that stored figure even if rank or notoriety change before the answer.
            float tribute = TributeFor(record);
            // Expiry is inclusive: ExpirePending resolves only once the day is past ExpiresDay.
            int expiry = day + _balance.EncounterExpiryDays;

            var encounter = new Encounter
            {
                Id = "enc-" + day + "-" + _state.Encounters.Count,
                RecordId = record.Id,
                Kind = kind,
                Title = Text.EncounterTitle(kind, record),
                Body = Text.EncounterBody(kind, record, tribute, expiry, partners, _rng),
                CreatedDay = day,
                ExpiresDay = expiry,
            };

            bool livePact = !string.IsNullOrEmpty(record.PactId) && _state.FindPact(record.PactId) != null;
            // Pay is listed but disabled when cash at creation cannot cover it; the cash check is
            // repeated on resolution.
            encounter.Options.Add(new EncounterOption
            {
                Kind = ResolutionKind.PayTribute,
                Label = "Pay " + Text.Money(tribute),
                Hint = Text.OptionHint(ResolutionKind.PayTribute, record, tribute, 0, livePact),
                Cost = tribute,
                Enabled = playerCash >= tribute,
            });
            encounter.Options.Add(new EncounterOption
            {
                Kind = ResolutionKind.Refuse,
                Label = "Refuse",
                Hint = Text.OptionHint(ResolutionKind.Refuse, record, 0, 0, livePact),
            });
            float threatChance = ThreatChance(record);
            encounter.Options.Add(new EncounterOption
            {
                Kind = ResolutionKind.Threaten,
                Label = "Threaten",
                Hint = Text.OptionHint(ResolutionKind.Threaten, record, 0, threatChance, livePact),
                Risk = threatChance,
            });
            // The truce option appears only while TruceAvailable passes at creation, and Resolve
            // checks it again.
            if (CanTurn(record))
            {
                encounter.Options.Add(new EncounterOption
                {
                    Kind = ResolutionKind.Turn,
                    Label = "Offer a truce",
                    Hint = Text.OptionHint(ResolutionKind.Turn, record, 0, 0, livePact),
                });
            }
            encounter.Options.Add(new EncounterOption
            {
                Kind = ResolutionKind.Ignore,
                Label = "Let it rot",
                Hint = Text.OptionHint(ResolutionKind.Ignore, record, 0, 0, livePact),
            });

            _state.Encounters.Add(encounter);
            record.LastMoveDay = day;
            // Visits come sooner as notoriety grows: each full 35 points removes a day, so
            // notoriety 70 takes 2 days off MoveInterval(rank), never below 1 day.
            int interval = _balance.MoveInterval(record.Rank) - (int)(_state.Notoriety / 35f);
            record.NextMoveDay = day + Math.Max(1, interval);
            record.AddMemory(day, "They came to collect. " + Text.Money(tribute) + " was the number.", false, _balance);
            _events.Add(new EngineEvent { Kind = EngineEventKind.EncounterReady, RecordId = record.Id, Text = encounter.Title, SubText = record.DisplayName + " — " + Text.Money(tribute) + " by Day " + expiry, Toast = true });
        }

        private void MaybeRankUpFromDefiance(CustomerRecord record, int day)
        {
            // Obsession lowers the defiance threshold by one: with DefiancePerRank at 3, rank II
            // needs 5, or 4 when obsessed. Both checks can run in one call, but RankUp clears both
            // counters.
            int needed = _balance.DefiancePerRank + record.Rank;
            if (record.Vendetta == VendettaKind.Obsession) needed -= 1;
            if (record.Defiance >= needed) RankUp(record, day, "kept saying no");
            if (record.FailedThreats >= _balance.FailedThreatsPerRank) RankUp(record, day, "survived your threats");
        }

        private void ExpirePending(int day, float playerCash)
        {
            // Only the first open encounter is checked, once per tick.
            var pending = PendingEncounter;
            if (pending == null) return;
            if (day <= pending.ExpiresDay) return;
            // They waited it out. The shell is told about it so it can act on
            // the result (e.g. a shakedown taking cash it can afford).
            var auto = ResolveInternal(ResolutionKind.Ignore, day, playerCash);
            // Rejected auto-results, such as a record already out of play, are not queued.
            if (auto != null && auto.Accepted) _autoResults.Add(auto);
        }

        private void CloseEncounters(string recordId, string outcome)
        {
            // Marks every open encounter of the record as resolved by Ignore without running
            // Ignore's consequences or counting it in stats.
            for (int i = 0; i < _state.Encounters.Count; i++)
            {
                var enc = _state.Encounters[i];
                if (enc == null || enc.Resolved || enc.RecordId != recordId) continue;
                enc.Resolved = true;
                enc.Chosen = ResolutionKind.Ignore;
                enc.OutcomeText = outcome;
            }
        }

        // ---------------------------------------------------------------
        // Responses to a pending encounter
        // ---------------------------------------------------------------

        /// <param name="playerCash">Current on‑hand cash, so Pay can be refused.</param>
        public ResolutionResult Resolve(ResolutionKind kind, int day, float playerCash)
        {
            // Public entry. ExpirePending calls ResolveInternal directly and keeps the accepted
            // results itself.
            var result = ResolveInternal(kind, day, playerCash);
            if (result.Accepted) Dirty = true;
            return result;
        }

        private ResolutionResult ResolveInternal(ResolutionKind kind, int day, float playerCash)
        {
            var encounter = PendingEncounter;
            var result = new ResolutionResult();
            if (encounter == null) { result.Accepted = false; result.Title = "Nothing waiting"; result.Narrative = "No opp is at your door right now."; return result; }

            var record = _state.Find(encounter.RecordId);
            // A record missing from the list closes the encounter but reports the answer as not
            // accepted.
            if (record == null) { encounter.Resolved = true; result.Accepted = false; result.Title = "Gone"; result.Narrative = "Whoever it was, they are not on your books any more."; return result; }
            if (record.Status == OppStatus.Dead || record.Status == OppStatus.Retired || record.Status == OppStatus.Turned)
            {
                encounter.Resolved = true;
                Dirty = true;
                result.Accepted = false;
                result.Title = "They are not coming";
                result.Narrative = "That demand died with the relationship.";
                return result;
            }
            result.Title = Text.ResolutionTitle(kind);

            // Affected lists the primary record first, then pact partners not dead or retired;
            // every branch acts on all of them.
            var affected = Affected(record);
            float tribute = 0f;
            // The price is read back from the Pay option, so the amount shown when the encounter
            // opened is what is charged.
            for (int i = 0; i < encounter.Options.Count; i++)
                if (encounter.Options[i].Kind == ResolutionKind.PayTribute) tribute = encounter.Options[i].Cost;

            switch (kind)
            {
                // One payment settles the whole pact. Each member is pacified, has its counters
                // reset and 35 grudge points relieved, and records the full tribute in its own
                // TotalPaid.
                case ResolutionKind.PayTribute:
                    if (playerCash < tribute) { result.Accepted = false; result.Title = "Not enough cash"; result.Narrative = "You do not have " + Text.Money(tribute) + " on you."; return result; }
                    tribute = Math.Min(tribute, playerCash);
                    result.Effects.Add(new Effect { Kind = EffectKind.Cash, RecordId = record.Id, Amount = -tribute, Text = "tribute" });
                    _state.Stats.TributesPaid++;
                    _state.Stats.CashPaid += tribute;
                    for (int i = 0; i < affected.Count; i++)
                    {
                        var r = affected[i];
                        r.Status = OppStatus.Pacified;
                        r.PacifiedUntilDay = day + _balance.PacifiedDays;
                        r.CowedUntilDay = -1;
                        r.TimesSettled++;
                        r.LastTribute = tribute;
                        r.TotalPaid += tribute;
                        r.Defiance = 0;
                        r.FailedThreats = 0;
                        Relief(r, 35);
                        r.AddMemory(day, "Day " + day + " — you paid. " + Text.Money(tribute) + ".", true, _balance);
                        result.Effects.Add(new Effect { Kind = EffectKind.Relationship, RecordId = r.Id, Amount = _balance.TributeRelationshipGain, Text = "tribute" });
                        // Tell every partner they were settled, not only the
                        // one who made the demand.
                        _events.Add(new EngineEvent { Kind = EngineEventKind.Resolved, RecordId = r.Id, Text = r.Name + " took " + Text.Money(tribute) + " and will stay quiet.", Toast = false });
                    }
                    result.Narrative = Text.PayNarrative(record, tribute, _rng);
                    result.LogLine = "Paid " + record.Name + " " + Text.Money(tribute) + ".";
                    // Paying lowers heat by 4.
                    AddHeat(-4);
                    RecomputeNotoriety();
                    break;

                case ResolutionKind.Refuse:
                    Refuse(record, affected, day, playerCash, false, result);
                    break;

                case ResolutionKind.Ignore:
                    Refuse(record, affected, day, playerCash, true, result);
                    break;

                case ResolutionKind.Threaten:
                    Threaten(record, affected, day, playerCash, result);
                    break;

                case ResolutionKind.Turn:
                    if (!CanTurn(record)) { result.Accepted = false; result.Title = "No truce"; result.Narrative = record.Name + " is not interested in anything you have to say."; return result; }
                    Turn(record, day, result);
                    break;

                default:
                    result.Accepted = false;
                    result.Title = "Nothing";
                    return result;
            }

            // Stamping LastRelationshipDay stops ObserveCustomer from charging this answer's
            // same-day relationship effects as a new drop.
            for (int i = 0; i < affected.Count; i++)
                affected[i].LastRelationshipDay = day;

            // Closing the encounter here frees PendingEncounter for the next tick; TrimEncounters
            // then keeps only recent resolved history.
            encounter.Resolved = true;
            encounter.Chosen = kind;
            encounter.OutcomeText = result.Narrative;
            _state.Stats.EncountersResolved++;
            TrimEncounters();
            // The Notify effect always comes last, after the cash and relationship effects.
            result.Effects.Add(new Effect { Kind = EffectKind.Notify, RecordId = record.Id, Text = result.Title });
            Dirty = true;
            return result;
        }

        private void Refuse(CustomerRecord record, List<CustomerRecord> affected, int day, float playerCash, bool ignored, ResolutionResult result)
        {
            // Base severity is 9 for refusing and 12 for ignoring, raised 8% per rank. Ignoring a
            // rank-V demand gives 12 × 1.4 = 16.8 Humiliated to each affected record.
            float severity = ignored ? 12f : 9f;
            severity *= 1f + record.Rank * 0.08f;
            for (int i = 0; i < affected.Count; i++)
            {
                var r = affected[i];
                r.Defiance++;
                r.LastMoveDay = day;
                // Refusers come back in two days, ignorers in one.
                r.NextMoveDay = day + (ignored ? 1 : 2);
                r.AddMemory(day, ignored ? "Day " + day + " — you let the deadline pass." : "Day " + day + " — you said no.", false, _balance);
                result.Effects.Add(new Effect { Kind = EffectKind.Relationship, RecordId = r.Id, Amount = -_balance.RefuseRelationshipLoss, Text = ignored ? "ignored" : "refused" });
                AddGrudge(r, GrudgeKind.Humiliated, severity, day, null);
            }

            // Vendetta damage is attached to the primary record so it can be
            // surfaced once.
            VendettaEffects(record, ignored, day, playerCash, result);
            // VendettaEffects may have appended text to Narrative; it is captured here and placed
            // after the refusal narrative below.
            var line = result.Narrative;
            // This variant stops after the first rank-up.
            MaybeRankUpOnceFromDefiance(record, day);
            AddHeat(ignored ? 5 : 3);
            // Obsession overrides the one- or two-day wait with the next day.
            if (record.Vendetta == VendettaKind.Obsession) record.NextMoveDay = day + 1;
            result.Narrative = Text.RefuseNarrative(record, ignored, _rng) + line;
            result.LogLine = (ignored ? "Ignored " : "Refused ") + record.Name + ".";
            _events.Add(new EngineEvent { Kind = EngineEventKind.Resolved, RecordId = record.Id, Text = record.Name + (ignored ? " will not forget being ignored." : " did not like being told no."), Toast = false });
            RecomputeNotoriety();
        }

        private void Threaten(CustomerRecord record, List<CustomerRecord> affected, int day, float playerCash, ResolutionResult result)
        {
            float chance = ThreatChance(record);
            // One roll decides for the whole pact.
            if (_rng.Chance(chance))
            {
                _state.Stats.ThreatsWon++;
                for (int i = 0; i < affected.Count; i++)
                {
                    var r = affected[i];
                    // Success cows every affected record until CowedDays pass and relieves 8
                    // grudge points, yet still costs relationship.
                    r.Status = OppStatus.Cowed;
                    r.CowedUntilDay = day + _balance.CowedDays;
                    r.PacifiedUntilDay = -1;
                    r.NextMoveDay = day + _balance.CowedDays + 1;
                    r.Defiance = 0;
                    Relief(r, 8);
                    r.AddMemory(day, "Day " + day + " — you put the fear in them.", true, _balance);
                    result.Effects.Add(new Effect { Kind = EffectKind.Relationship, RecordId = r.Id, Amount = -_balance.ThreatenRelationshipLoss, Text = "intimidation" });
                }
                AddHeat(2);
                result.Narrative = Text.ThreatenNarrative(record, true, _rng);
                result.LogLine = "Intimidated " + record.Name + ".";
                _events.Add(new EngineEvent { Kind = EngineEventKind.Resolved, RecordId = record.Id, Text = record.Name + " backed down — for now.", Toast = false });
            }
            else
            {
                _state.Stats.ThreatsLost++;
                // Failures count on the primary only; the second failure earns Missing Ear, which
                // widens that opp's rumours.
                record.FailedThreats++;
                if (record.FailedThreats >= 2) AddScar(record, ScarKind.MissingEar, day);
                for (int i = 0; i < affected.Count; i++)
                {
                    var r = affected[i];
                    r.Status = OppStatus.Active;
                    r.PacifiedUntilDay = -1;
                    r.NextMoveDay = day + 1;
                    r.AddMemory(day, "Day " + day + " — you threatened them and they laughed.", false, _balance);
                    result.Effects.Add(new Effect { Kind = EffectKind.Relationship, RecordId = r.Id, Amount = -_balance.FailedThreatRelationshipLoss, Text = "failed intimidation" });
                    // Each affected record also gains 22 Humiliated, which adds to any existing
                    // Humiliated grudge.
                    AddGrudge(r, GrudgeKind.Humiliated, 22f, day, null);
                }
                AddHeat(5);
                // Here both the defiance check and the failed-threat check may fire.
                MaybeRankUpFromDefiance(record, day);
                result.Narrative = Text.ThreatenNarrative(record, false, _rng);
                result.LogLine = "Tried to intimidate " + record.Name + " and failed.";
                _events.Add(new EngineEvent { Kind = EngineEventKind.Escalation, RecordId = record.Id, Text = record.Name + " laughed at your threat. The street heard.", Toast = true });
            }
            RecomputeNotoriety();
        }

        private void Turn(CustomerRecord record, int day, ResolutionResult result)
        {
            // A turned record has all grudges cleared and is never due again. A later shortchange,
            // cut, gouge, stiff, neglect or robbery makes AddGrudge treat it as a second betrayal.
            record.Status = OppStatus.Turned;
            record.Grudges.Clear();
            record.PacifiedUntilDay = -1;
            record.CowedUntilDay = -1;
            record.NextMoveDay = int.MaxValue;
            record.AddMemory(day, "Day " + day + " — you offered a truce. They took it.", true, _balance);
            result.Effects.Add(new Effect { Kind = EffectKind.Relationship, RecordId = record.Id, Amount = _balance.TurnRelationshipGain, Text = "truce" });
            AddHeat(-6);
            result.Narrative = Text.TurnNarrative(record);
            result.LogLine = "Made peace with " + record.Name + ".";
            // Dissolving with the reason "turned" escalates the former partner.
            DissolvePact(record, day, "turned");
            _events.Add(new EngineEvent { Kind = EngineEventKind.Turned, RecordId = record.Id, Text = Text.Birth(EngineEventKind.Turned, record, ""), Toast = true });
            Log(day, record.Name + " is now a contact.", "truce");
            RecomputeNotoriety();
        }

        private void VendettaEffects(CustomerRecord record, bool ignored, int day, float playerCash, ResolutionResult result)
        {
            // Ignoring weighs every vendetta at 1.35×.
            float weight = ignored ? 1.35f : 1f;
            switch (record.Vendetta)
            {
                case VendettaKind.Shakedown:
                {
                    // Takes a share of on-hand cash scaled by rank and capped, with the weight
                    // applied after the cap. With a fraction of 0.05, $4,000 at rank V gives $200,
                    // or $270 when ignored. Takes of $1 or less are skipped.
                    float take = Guard.Clamp(playerCash * _balance.ShakedownCashFraction * (record.Rank / 5f), 0, _balance.ShakedownCashCap) * weight;
                    if (take > 1f)
                    {
                        result.Effects.Add(new Effect { Kind = EffectKind.Cash, RecordId = record.Id, Amount = -take, Text = "shakedown" });
                        _state.Stats.CashTaken += take;
                        result.Narrative += " They took " + Text.Money(take) + " on the way out.";
                    }
                    break;
                }
                case VendettaKind.Whisper:
                {
                    // The first whisper also brands the record Loose Lips, which makes its later
                    // rumours hit 1.5× harder.
                    int reach = RumorReachFor(record);
                    float damage = RumorDamageFor(record, ignored);
                    var targets = RumorTargets(record, reach);
                    if (!record.HasScar(ScarKind.LooseLips)) AddScar(record, ScarKind.LooseLips, day);
                    for (int i = 0; i < targets.Count; i++)
                    {
                        targets[i].LastRelationshipDay = day;
                        result.Effects.Add(new Effect { Kind = EffectKind.Rumor, RecordId = targets[i].Id, Amount = -damage, Text = record.Name + "'s rumour" });
                    }
                    if (targets.Count > 0) result.Narrative += " By evening, " + targets.Count + " people had heard a version of the story.";
                    break;
                }
                case VendettaKind.Undercut:
                {
                    // Makes the primary's relationship effect from Refuse worse by 0.08 × weight ×
                    // rank/5, which is 0.08 for a refused rank V. Up to RumorTargets of the
                    // closest other customers each lose 0.12 × weight.
                    float own = 0.08f * weight * (record.Rank / 5f);
                    // The relationship effect is already recorded; amend it.
                    for (int i = 0; i < result.Effects.Count; i++)
                        if (result.Effects[i].Kind == EffectKind.Relationship && result.Effects[i].RecordId == record.Id)
                            result.Effects[i].Amount -= own;
                    var targets = RumorTargets(record, _balance.RumorTargets);
                    float spill = 0.12f * weight;
                    for (int i = 0; i < targets.Count; i++)
                    {
                        targets[i].LastRelationshipDay = day;
                        result.Effects.Add(new Effect { Kind = EffectKind.Relationship, RecordId = targets[i].Id, Amount = -spill, Text = "undercut" });
                    }
                    result.Narrative += " Their friends stopped ordering.";
                    if (targets.Count > 0) result.Narrative += " " + targets.Count + " regulars drifted away from you too.";
                    break;
                }
                case VendettaKind.Sabotage:
                {
                    // Takes 3% of cash scaled by rank, capped at $500, then weighted: $10,000 at
                    // rank V gives $300, or $405 when ignored.
                    float take = Guard.Clamp(playerCash * 0.03f * (record.Rank / 5f), 0, 500f) * weight;
                    if (take > 1f)
                    {
                        result.Effects.Add(new Effect { Kind = EffectKind.Cash, RecordId = record.Id, Amount = -take, Text = "sabotage" });
                        _state.Stats.CashTaken += take;
                        result.Narrative += " Something of yours broke that night: " + Text.Money(take) + ".";
                    }
                    break;
                }
                // Obsession stacks 5 more Humiliated onto the primary's grudge.
                case VendettaKind.Obsession:
                    AddGrudge(record, GrudgeKind.Humiliated, 5f, day, null);
                    break;
            }
        }

        /// <summary>Customers closest to the source, deterministic order, read‑only.</summary>
        private List<CustomerRecord> RumorTargets(CustomerRecord source, int count)
        {
            // Candidates are all other records still in play with relationship above 0.05, closest
            // first. Ties break by ordinal id, so the same state always picks the same people.
            // Police and rank-0 records are not excluded.
            var list = new List<CustomerRecord>();
            for (int i = 0; i < _state.Records.Count; i++)
            {
                var r = _state.Records[i];
                if (r.Id == source.Id) continue;
                if (r.Status == OppStatus.Dead || r.Status == OppStatus.Retired || r.Status == OppStatus.Turned) continue;
                if (r.Profile.Relationship <= 0.05f) continue;
                list.Add(r);
            }
            list.Sort((a, b) =>
            {
                int cmp = b.Profile.Relationship.CompareTo(a.Profile.Relationship);
                return cmp != 0 ? cmp : string.CompareOrdinal(a.Id, b.Id);
            });
            if (list.Count > count) list.RemoveRange(count, list.Count - count);
            return list;
        }

        // ---------------------------------------------------------------
        // Mutation primitives
        // ---------------------------------------------------------------

        private void AddGrudge(CustomerRecord record, GrudgeKind kind, float severity, int day, string detail)
        {
            // Dead and retired records take no grudges, and severities of 0.1 or less are dropped.
            if (record == null || record.Status == OppStatus.Dead || record.Status == OppStatus.Retired) return;
            if (severity <= 0.1f) return;
            // These kinds are direct wrongs done to a customer; they change meaning when the
            // customer is pacified or turned.
            bool directWrong = kind == GrudgeKind.Shortchanged || kind == GrudgeKind.CutProduct || kind == GrudgeKind.Gouged || kind == GrudgeKind.Stiffed || kind == GrudgeKind.Neglected || kind == GrudgeKind.Robbed;
            if (directWrong && record.Status == OppStatus.Pacified && record.Rank > 0)
            {
                // Paying him and then stiffing him again is not a renewal of
                // the old customer relationship; it is a direct betrayal.
                kind = GrudgeKind.Betrayed;
                // The betrayal adds 30 and a rank. Oathbreaker then halves gift relief, adds 10%
                // to tribute and stops decay of this record's grudges.
                severity += 30f;
                AddScar(record, ScarKind.Oathbreaker, day);
                if (record.Rank < _balance.MaxRank) record.Rank++;
                ApplyRankScars(record, day);
                record.Status = OppStatus.Active;
                record.PacifiedUntilDay = -1;
                record.LastRankUpDay = day;
                record.AddMemory(day, "Day " + day + " — you paid me off, then did it again.", true, _balance);
                _events.Add(new EngineEvent { Kind = EngineEventKind.Escalation, RecordId = record.Id, Text = record.Name + " kept the money and the grudge. Rank " + Text.Roman(record.Rank) + " — " + Archetypes.RankTitle(record.Rank) + ".", Toast = true });
            }
            else if (directWrong && record.Status == OppStatus.Turned)
            {
                // A turned record betrayed gets +35, Twice Betrayed (which blocks any later
                // truce), a rank and an Obsession vendetta.
                kind = GrudgeKind.Betrayed;
                severity += 35f;
                AddScar(record, ScarKind.TwiceBetrayed, day);
                if (record.Rank < _balance.MaxRank) record.Rank++;
                ApplyRankScars(record, day);
                record.Status = OppStatus.Active;
                record.Vendetta = VendettaKind.Obsession;
                record.LastRankUpDay = day;
                record.AddMemory(day, "Day " + day + " — you turned me, then sold me out.", true, _balance);
                _events.Add(new EngineEvent { Kind = EngineEventKind.Escalation, RecordId = record.Id, Text = record.Name + " was yours, and you ruined it. Rank " + Text.Roman(record.Rank) + ".", Toast = true });
            }
            else if (record.Status == OppStatus.Cowed)
            {
                // Any new grudge breaks a cowed opp's fear at once.
                record.Status = OppStatus.Active;
                record.CowedUntilDay = -1;
            }
            // Grudges merge by kind: severity adds up under the cap, the day and count update, and
            // a non-empty note replaces the old one. Only a new kind counts in GrudgesCreated and
            // writes a memory.
            Grudge existing = null;
            for (int i = 0; i < record.Grudges.Count; i++)
                if (record.Grudges[i].Kind == kind) { existing = record.Grudges[i]; break; }
            if (existing != null)
            {
                existing.Severity = Guard.Clamp(existing.Severity + severity, 0, _balance.MaxGrudgeSeverity);
                existing.Day = day;
                existing.Count++;
                if (!string.IsNullOrEmpty(detail)) existing.Note = detail;
            }
            else
            {
                record.Grudges.Add(new Grudge { Kind = kind, Severity = Guard.Clamp(severity, 0, _balance.MaxGrudgeSeverity), Day = day, Note = detail ?? "", Count = 1 });
                _state.Stats.GrudgesCreated++;
                record.AddMemory(day, Text.GrudgeMemory(kind, day, detail), false, _balance);
            }
            float score = record.GrudgeScore(_balance);
            // A watcher is hinted once, when its score reaches 60% of OppThreshold: at 30 when the
            // threshold is 50.
            if (record.Rank == 0 && !record.Hinted && score >= _balance.OppThreshold * 0.6f)
            {
                record.Hinted = true;
                _events.Add(new EngineEvent { Kind = EngineEventKind.Warning, RecordId = record.Id, Text = record.Name + " is keeping count.", SubText = Text.GrudgeName(kind), Toast = false });
            }
            Dirty = true;
            // Every grudge on a watcher may push it over the threshold, so birth is checked here
            // instead of waiting for the tick.
            if (record.Rank == 0) TryBirth(record, day);
        }


        /// <summary>
        /// Removes stiffed charges and full-shortfall handover charges, plus
        /// their memories. Returns the number of removed charges; opps that
        /// lost a charge and fall below the opp threshold are demoted to
        /// watching.
        /// </summary>
        public int RepairFalseHandoverCharges(int day, out int demoted)
        {
            // Returns the number of grudges removed; demoted counts the opps sent back to
            // watching.
            demoted = 0;
            int removed = 0;
            bool removedMemory = false;
            if (_state.Records == null) return 0;
            for (int i = 0; i < _state.Records.Count; i++)
            {
                var r = _state.Records[i];
                if (r == null) continue;
                int before = r.Grudges != null ? r.Grudges.Count : 0;
                if (r.Grudges != null)
                {
                    for (int g = r.Grudges.Count - 1; g >= 0; g--)
                    {
                        var grudge = r.Grudges[g];
                        // Every Stiffed grudge is removed. Shortchanged grudges go only when the
                        // note is exactly "100% short", the note ObserveDeal writes when the
                        // shortfall rounds to 100%.
                        bool stiffed = grudge.Kind == GrudgeKind.Stiffed;
                        bool fullShortfall = grudge.Kind == GrudgeKind.Shortchanged && grudge.Note == "100% short";
                        if (stiffed || fullShortfall)
                        {
                            r.Grudges.RemoveAt(g);
                            removed++;
                        }
                    }
                }
                if (r.Memory != null)
                {
                    // Matching memory lines are removed too, so the record's history no longer
                    // mentions the charge.
                    if (r.Memory.RemoveAll(m => m != null && IsFalseHandoverMemory(m.Text)) > 0) removedMemory = true;
                }
                int after = r.Grudges != null ? r.Grudges.Count : 0;
                float score = r.GrudgeScore(_balance);
                bool removedCharge = after < before;
                bool active = r.Rank > 0 && r.Status != OppStatus.Dead && r.Status != OppStatus.Turned && r.Status != OppStatus.Retired;
                // Only opps in play that lost a charge and now score under OppThreshold are
                // demoted. Their encounters close, any pact dissolves without escalating the
                // partner, and the record is reset to a watcher without an epithet.
                if (removedCharge && active && score < _balance.OppThreshold)
                {
                    CloseEncounters(r.Id, "The handover charge was wrong.");
                    DissolvePact(r, day, "false handover charge");
                    r.Rank = 0;
                    r.Status = OppStatus.Watching;
                    r.Epithet = "";
                    r.Vendetta = VendettaKind.Shakedown;
                    r.NextMoveDay = int.MaxValue;
                    r.PacifiedUntilDay = -1;
                    r.CowedUntilDay = -1;
                    r.ReturnDay = -1;
                    r.AwaitingReturnEncounter = false;
                    // Hinted stays on while any grudge remains.
                    r.Hinted = score > 0f;
                    r.AddMemory(day, "Day " + day.ToString(CultureInfo.InvariantCulture) + " — the handover charge was wrong. They let it go.", false, _balance);
                    demoted++;
                }
                else if (removedCharge)
                {
                    r.Hinted = r.Rank > 0 || score > 0f;
                }
            }
            if (removed > 0 || demoted > 0 || removedMemory)
            {
                Dirty = true;
                RecomputeNotoriety();
            }
            return removed;
        }

        private static bool IsFalseHandoverMemory(string text)
        {
            // Ordinal substring match: the stiffed phrasing alone, or the short-weight phrasing
            // only when it also contains "(100% short)".
            if (string.IsNullOrEmpty(text)) return false;
            if (text.IndexOf("you never showed. They waited anyway.", StringComparison.Ordinal) >= 0) return true;
            return text.IndexOf("the bag was light and you both knew it", StringComparison.Ordinal) >= 0 && text.IndexOf("(100% short)", StringComparison.Ordinal) >= 0;
        }
        private void Relief(CustomerRecord record, float amount)
        {
            // Subtracts the full amount from every grudge rather than sharing it out, dropping any
            // at 0.5 or below, the same cutoff Decay uses. Relief of 35 on grudges of 40 and 20
            // leaves one grudge at 5.
            if (record == null || amount <= 0) return;
            for (int i = record.Grudges.Count - 1; i >= 0; i--)
            {
                record.Grudges[i].Severity -= amount;
                if (record.Grudges[i].Severity <= 0.5f) record.Grudges.RemoveAt(i);
            }
        }

        private bool TryBirth(CustomerRecord record, int day)
        {
            // Only watchers not dead or retired whose score reaches OppThreshold are born.
            if (record == null || record.Rank > 0) return false;
            if (record.Status == OppStatus.Retired || record.Status == OppStatus.Dead) return false;
            if (record.GrudgeScore(_balance) < _balance.OppThreshold) return false;
            // At the cap the record stays a watcher and is retried on later ticks; WarnedAtCap
            // makes its memory line appear once.
            if (ActiveOppCount() >= _balance.MaxActiveOpps)
            {
                if (!record.WarnedAtCap)
                {
                    record.WarnedAtCap = true;
                    record.AddMemory(day, "There are too many of us already. Wait your turn.", false, _balance);
                }
                return false;
            }
            // Birth sets rank 1, then lifts it to the scar floor, so a watcher already carrying
            // Scarred is born at rank 2.
            record.Rank = 1;
            record.Status = OppStatus.Active;
            record.CreatedDay = day;
            record.LastRankUpDay = day;
            record.Robberies = 0;
            record.Rank = Math.Max(record.Rank, RankFloorFor(record));
            record.Epithet = Text.Epithet(record, _rng, UsedEpithets(record));
            var dominant = record.DominantGrudge();
            // The vendetta comes from the archetype and the largest grudge's kind, or from no kind
            // when there is no grudge.
            record.Vendetta = Archetypes.VendettaFor(record.Archetype, dominant?.Kind);
            // A new opp is first due two days after birth.
            record.NextMoveDay = day + 2;
            record.Hinted = true;
            record.AddMemory(day, "You made this personal.", true, _balance);
            _state.Stats.OppsBorn++;
            _events.Add(new EngineEvent { Kind = EngineEventKind.OppBorn, RecordId = record.Id, Text = Text.Birth(EngineEventKind.OppBorn, record, ""), SubText = Text.RankLine(record) + " · " + Archetypes.Name(record.Archetype) + " — " + Archetypes.Blurb(record.Archetype), Toast = true });
            Log(day, record.Name + " became " + record.Epithet + ".", "birth");
            RecomputeNotoriety();
            Dirty = true;
            return true;
        }

        private bool MaybeRankUpOnceFromDefiance(CustomerRecord record, int day)
        {
            // Same thresholds as MaybeRankUpFromDefiance, but it returns after the first rank-up
            // and reports whether one happened.
            int needed = _balance.DefiancePerRank + record.Rank;
            if (record.Vendetta == VendettaKind.Obsession) needed -= 1;
            if (record.Defiance >= needed) return RankUp(record, day, "kept saying no");
            if (record.FailedThreats >= _balance.FailedThreatsPerRank) return RankUp(record, day, "survived your threats");
            return false;
        }

        private bool RankUp(CustomerRecord record, int day, string reason)
        {
            // Unranked and maxed records are refused. A rank-up clears both counters and makes the
            // opp due the next day.
            if (record == null || record.Rank <= 0 || record.Rank >= _balance.MaxRank) return false;
            record.Rank++;
            record.LastRankUpDay = day;
            record.NextMoveDay = day + 1;
            record.Defiance = 0;
            record.FailedThreats = 0;
            ApplyRankScars(record, day);
            record.AddMemory(day, "Rank " + Text.Roman(record.Rank) + " — " + reason + ".", true, _balance);
            _events.Add(new EngineEvent { Kind = EngineEventKind.Escalation, RecordId = record.Id, Text = Text.Birth(EngineEventKind.Escalation, record, ""), SubText = reason, Toast = true });
            Log(day, record.Name + " reached Rank " + Text.Roman(record.Rank) + ".", "rank");
            RecomputeNotoriety();
            Dirty = true;
            return true;
        }

        private void ApplyRankScars(CustomerRecord record, int day)
        {
            // From rank IV a record gains Iron Jaw, which cuts threat chance by 0.15, if a scar
            // slot is free.
            if (record == null || record.Rank < 4) return;
            if (record.Scars.Count >= _balance.MaxScars) return;
            if (!record.HasScar(ScarKind.IronJaw)) AddScar(record, ScarKind.IronJaw, day);
        }

        private void AddScar(CustomerRecord record, ScarKind kind, int day)
        {
            // Each kind is held once and MaxScars is never exceeded. Any scar lifts rank to
            // RankFloorFor, which is at least 1.
            if (record == null || record.HasScar(kind)) return;
            if (record.Scars.Count >= _balance.MaxScars) return;
            record.Scars.Add(new Scar { Kind = kind, Day = day });
            _events.Add(new EngineEvent { Kind = EngineEventKind.ScarGained, RecordId = record.Id, Text = record.Name + " gained a scar: " + Text.ScarName(kind) + ".", SubText = Text.ScarBlurb(kind), Toast = true });
            if (record.Rank < RankFloorFor(record)) record.Rank = RankFloorFor(record);
            Log(day, record.Name + " gained the " + Text.ScarName(kind) + " scar.", "scar");
            Dirty = true;
        }

        private int ActiveOppCount()
        {
            int count = 0;
            for (int i = 0; i < _state.Records.Count; i++)
            {
                var r = _state.Records[i];
                if (r.IsPolice) continue; // police pressure is counted by its own budget
                // Dead opps still count toward the cap; retired and turned ones do not.
                if (r.Rank > 0 && r.Status != OppStatus.Retired && r.Status != OppStatus.Turned) count++;
            }
            return count;
        }

        private List<string> UsedEpithets(CustomerRecord except)
        {
            // Epithets of every other record, so Text.Epithet can avoid repeats. The record itself
            // is left out so its own epithet does not block it.
            var list = new List<string>();
            for (int i = 0; i < _state.Records.Count; i++)
            {
                var r = _state.Records[i];
                if (ReferenceEquals(r, except) || string.IsNullOrEmpty(r.Epithet)) continue;
                list.Add(r.Epithet);
            }
            return list;
        }

        private List<CustomerRecord> Affected(CustomerRecord record)
        {
            // The primary is always first, so callers can treat index 0 as the one who made the
            // demand.
            var list = new List<CustomerRecord> { record };
            if (string.IsNullOrEmpty(record.PactId)) return list;
            var pact = _state.FindPact(record.PactId);
            if (pact == null) return list;
            for (int i = 0; i < pact.Members.Count; i++)
            {
                if (pact.Members[i] == record.Id) continue;
                var other = _state.Find(pact.Members[i]);
                if (other != null && other.Status != OppStatus.Dead && other.Status != OppStatus.Retired) list.Add(other);
            }
            return list;
        }

        private string PartnerNames(CustomerRecord record)
        {
            // Returns the first other member still on the books; pacts formed by TryFormPact have
            // two members.
            if (string.IsNullOrEmpty(record.PactId)) return "";
            var pact = _state.FindPact(record.PactId);
            if (pact == null) return "";
            for (int i = 0; i < pact.Members.Count; i++)
            {
                if (pact.Members[i] == record.Id) continue;
                var other = _state.Find(pact.Members[i]);
                if (other != null) return other.Name;
            }
            return "";
        }

        private void TryFormPact(int day)
        {
            // No pact forms while an encounter is open.
            if (PendingEncounter != null) return;
            var eligible = new List<CustomerRecord>();
            for (int i = 0; i < _state.Records.Count; i++)
            {
                var r = _state.Records[i];
                // Eligible records are non-police, at least PactMinRank, active, not awaiting a
                // return and not already in a pact.
                if (r.IsPolice || r.Rank < _balance.PactMinRank || r.Status != OppStatus.Active || r.AwaitingReturnEncounter) continue;
                if (!string.IsNullOrEmpty(r.PactId)) continue;
                eligible.Add(r);
            }
            if (eligible.Count < 2) return;
            // The chance is rolled only when two records are eligible, so days without candidates
            // do not advance the RNG.
            if (!_rng.Chance(_balance.PactChance)) return;
            // The two highest ranks join, with ties broken by the larger grudge score.
            eligible.Sort((a, b) =>
            {
                int cmp = b.Rank.CompareTo(a.Rank);
                return cmp != 0 ? cmp : b.GrudgeScore(_balance).CompareTo(a.GrudgeScore(_balance));
            });
            var first = eligible[0];
            var second = eligible[1];
            var pact = new Pact { Id = "pact-" + day + "-" + _state.Pacts.Count, FormedDay = day };
            pact.Members.Add(first.Id);
            pact.Members.Add(second.Id);
            _state.Pacts.Add(pact);
            first.PactId = pact.Id;
            second.PactId = pact.Id;
            // Both members become due by the next day at the latest.
            first.NextMoveDay = Math.Min(first.NextMoveDay, day + 1);
            second.NextMoveDay = Math.Min(second.NextMoveDay, day + 1);
            first.AddMemory(day, "Day " + day + " — " + second.Name + " and I have an understanding.", true, _balance);
            second.AddMemory(day, "Day " + day + " — " + first.Name + " and I have an understanding.", true, _balance);
            _state.Stats.PactsFormed++;
            _events.Add(new EngineEvent { Kind = EngineEventKind.PactFormed, RecordId = first.Id, Text = Text.Birth(EngineEventKind.PactFormed, first, second.Name), SubText = "Their demands are now joint, and 50% higher.", Toast = true });
            Log(day, first.Name + " and " + second.Name + " formed a blood pact.", "pact");
            RecomputeNotoriety();
        }

        private void DissolvePact(CustomerRecord record, int day, string reason)
        {
            // Removes the pact and clears every member's PactId. The partner's reaction depends on
            // the reason: "turned" or "retired" ranks them up, sets Obsession, reactivates them
            // and adds a 22 Betrayed grudge; "died" leaves a memory; any other reason does nothing
            // more.
            if (record == null || string.IsNullOrEmpty(record.PactId)) return;
            var pact = _state.FindPact(record.PactId);
            // Cleared before the lookup, so a stale id is cleaned up even when the pact no longer
            // exists.
            record.PactId = "";
            if (pact == null) return;
            _state.Pacts.Remove(pact);
            for (int i = 0; i < pact.Members.Count; i++)
            {
                var other = _state.Find(pact.Members[i]);
                if (other == null) continue;
                other.PactId = "";
                if (other.Id != record.Id)
                {
                    if (reason == "turned" || reason == "retired")
                    {
                        if (other.Rank < _balance.MaxRank) other.Rank++;
                        ApplyRankScars(other, day);
                        other.Vendetta = VendettaKind.Obsession;
                        other.Status = OppStatus.Active;
                        other.AddMemory(day, "Day " + day + " — your partner sold you out.", true, _balance);
                        AddGrudge(other, GrudgeKind.Betrayed, 22f, day, null);
                        _events.Add(new EngineEvent { Kind = EngineEventKind.Escalation, RecordId = other.Id, Text = other.Name + " lost a partner and found a new reason. Rank " + Text.Roman(other.Rank) + ".", Toast = true });
                    }
                    else if (reason == "died")
                    {
                        other.AddMemory(day, "Day " + day + " — your partner is gone. The bill is yours.", false, _balance);
                    }
                }
            }
        }

        // ---------------------------------------------------------------
        // Player actions
        // ---------------------------------------------------------------

        public ResolutionResult SendGift(string customerId, float amount, int day, float playerCash)
        {
            var result = new ResolutionResult();
            var record = _state.Find(customerId);
            if (record == null || record.Rank == 0) { result.Accepted = false; result.Title = "No one to send it to"; result.Narrative = "They are not an opp. Yet."; return result; }
            if (record.Status == OppStatus.Dead) { result.Accepted = false; result.Title = "Too late"; result.Narrative = "They are dead. Probably."; return result; }
            if (record.Status == OppStatus.Turned || record.Status == OppStatus.Retired) { result.Accepted = false; result.Title = "Not a threat"; result.Narrative = "They are not on your books as an opp any more."; return result; }
            if (amount < _balance.MinGift) { result.Accepted = false; result.Title = "Too small"; result.Narrative = "Nobody changes their mind for less than " + Text.Money(_balance.MinGift) + "."; return result; }
            if (amount > playerCash) { result.Accepted = false; result.Title = "Not enough cash"; result.Narrative = "You have " + Text.Money(playerCash) + " on you."; return result; }

            float reliefScale = GiftReliefScale(record);
            // Relief scales with the gift's size against the tribute, never against less than
            // $120. A $150 gift to an opp asking $300 relieves 0.5 × GiftSeverityPerTribute,
            // halved for Oathbreaker.
            float reliefAmount = amount / Math.Max(120f, TributeFor(record)) * _balance.GiftSeverityPerTribute * reliefScale;
            Relief(record, reliefAmount);

            // An active opp whose score falls below 8 after the gift is bought off: pacified for
            // PacifiedDays, with its open demand closed.
            bool persuaded = record.Status == OppStatus.Active && record.GrudgeScore(_balance) < 8f;
            if (persuaded)
            {
                record.Status = OppStatus.Pacified;
                record.PacifiedUntilDay = day + _balance.PacifiedDays;
                CloseEncounters(record.Id, "They took the money instead.");
            }

            // Relationship improves only when the gift is at least half the tribute.
            float rel = amount >= TributeFor(record) * 0.5f ? _balance.GiftRelationshipGain : 0f;
            if (rel > 0) result.Effects.Add(new Effect { Kind = EffectKind.Relationship, RecordId = record.Id, Amount = rel, Text = "gift" });
            result.Effects.Add(new Effect { Kind = EffectKind.Cash, RecordId = record.Id, Amount = -amount, Text = "gift" });
            // Any accepted gift counts as a settlement, whether or not it buys the opp off.
            record.TotalPaid += amount;
            record.TimesSettled++;
            record.AddMemory(day, "Day " + day + " — a gift, " + Text.Money(amount) + ". They took it.", persuaded, _balance);
            _state.Stats.Gifts++;
            _state.Stats.CashPaid += amount;
            if (persuaded) AddHeat(-3);

            RecomputeNotoriety();
            result.Title = persuaded ? "Bought off" : "Gift sent";
            result.Narrative = Text.GiftNarrative(record, amount, persuaded);
            result.LogLine = "Sent " + record.Name + " " + Text.Money(amount) + ".";
            result.Effects.Add(new Effect { Kind = EffectKind.Notify, RecordId = record.Id, Text = result.Title });
            Dirty = true;
            return result;
        }

        public ResolutionResult CutLoose(string customerId, int day)
        {
            var result = new ResolutionResult();
            var record = _state.Find(customerId);
            if (record == null || record.Rank == 0 || record.Status == OppStatus.Retired) { result.Accepted = false; result.Title = "Nothing to cut"; result.Narrative = "They are not on your books like that."; return result; }
            if (record.Status == OppStatus.Dead) { result.Accepted = false; result.Title = "Too late"; result.Narrative = "You cannot cut loose a corpse. Probably."; return result; }

            CloseEncounters(record.Id, "You cut them loose.");
            // Retired records keep their rank but leave Opps, the cap and notoriety, and AddGrudge
            // ignores them from now on. The relationship is set to CutLooseRelationship, not
            // adjusted.
            record.Status = OppStatus.Retired;
            record.Grudges.Clear();
            record.NextMoveDay = int.MaxValue;
            record.PacifiedUntilDay = -1;
            record.CowedUntilDay = -1;
            record.AddMemory(day, "Day " + day + " — you told them you were done. They listened.", true, _balance);
            result.Effects.Add(new Effect { Kind = EffectKind.SetRelationship, RecordId = record.Id, Amount = _balance.CutLooseRelationship, Text = "cut loose" });
            result.Title = "Cut loose";
            result.Narrative = Text.CutLooseNarrative(record);
            result.LogLine = "Cut " + record.Name + " loose.";
            AddHeat(-3);
            // Dissolving with the reason "retired" escalates the former partner.
            DissolvePact(record, day, "retired");
            _events.Add(new EngineEvent { Kind = EngineEventKind.Retired, RecordId = record.Id, Text = record.Name + " is no longer your problem. They are still someone's.", Toast = true });
            Log(day, "Cut " + record.Name + " loose.", "retire");
            RecomputeNotoriety();
            Dirty = true;
            return result;
        }

        // ---------------------------------------------------------------
        // Notoriety
        // ---------------------------------------------------------------

        private void RecomputeNotoriety()
        {
            // The components sum past the 0–100 clamp, so notoriety actually
            // climbs to "Legend" under a genuinely bad reputation, and kills,
            // robberies and returns all push it up.
            float total = 0f;
            // Each ranked opp in play adds 6 per rank, 2 per scar and 3 for being counted, with 2
            // less while dead; each turned record subtracts 5. A rank-II opp with one scar adds 12
            // + 2 + 3 = 17.
            int active = 0;
            for (int i = 0; i < _state.Records.Count; i++)
            {
                var r = _state.Records[i];
                if (r.Rank == 0 || r.Status == OppStatus.Retired) continue;
                if (r.Status == OppStatus.Turned) { total -= 5f; continue; }
                active++;
                total += r.Rank * 6f + r.Scars.Count * 2f;
                if (r.Status == OppStatus.Dead) total -= 2f;
            }
            total += active * 3f;
            // Pacts, returns, kills and robberies add on top, then the heat offset. Only the final
            // sum is clamped to 0..100.
            total += _state.Pacts.Count * 6f;
            total += _state.Stats.Returns * 2f;
            total += _state.Stats.Kills * 1.5f;
            total += _state.Stats.Robberies * 0.8f;
            total += _state.NotorietyOffset;
            _state.Notoriety = Guard.Clamp(total, 0f, 100f);
        }

        private void AddHeat(float delta)
        {
            // Heat builds up in NotorietyOffset within ±30 and carries across recomputes: three
            // robberies add 18.
            _state.NotorietyOffset = Guard.Clamp(_state.NotorietyOffset + delta, -30f, 30f);
        }

        // ---------------------------------------------------------------
        // Log
        // ---------------------------------------------------------------

        private void Log(int day, string text, string kind)
        {
            // New entries go to the end, so trimming drops the oldest.
            _state.Log.Add(new LogEntry { Day = day, Text = text, Kind = kind });
            TrimLog();
        }

        private void TrimLog()
        {
            // Drops from the front until at most MaxLogEntries remain.
            int max = _balance.MaxLogEntries;
            while (_state.Log.Count > max) _state.Log.RemoveAt(0);
        }

        private void TrimEncounters()
        {
            // Resolved encounters are history, not work. Keep a short window.
            int keep = 12;
            // Counts resolved encounters from the newest end and removes every one after the
            // twelfth; open encounters are never removed.
            int resolved = 0;
            for (int i = _state.Encounters.Count - 1; i >= 0; i--)
            {
                if (_state.Encounters[i].Resolved)
                {
                    resolved++;
                    if (resolved > keep) _state.Encounters.RemoveAt(i);
                }
            }
        }

        private void PruneWatched()
        {
            // Rank 0 records with negligible grudge are noise after a long
            // career of petty sales; the lowest grudges go first.
            int watched = 0;
            // Counts every rank-0 record, whatever its status.
            for (int i = 0; i < _state.Records.Count; i++)
                if (_state.Records[i].Rank == 0) watched++;
            if (watched <= PruneWatchedBeyond) return;

            var prunable = new List<CustomerRecord>();
            for (int i = 0; i < _state.Records.Count; i++)
                if (_state.Records[i].Rank == 0) prunable.Add(_state.Records[i]);
            // Lowest grudge first; exactly the excess number leaves the list, along with its
            // history. A pruned customer seen again starts as a new record.
            prunable.Sort((a, b) => a.GrudgeScore(_balance).CompareTo(b.GrudgeScore(_balance)));
            int excess = watched - PruneWatchedBeyond;
            for (int i = 0; i < excess && i < prunable.Count; i++)
                _state.Records.Remove(prunable[i]);
        }

        // ---------------------------------------------------------------
        // Export
        // ---------------------------------------------------------------

        public GameState Export(string saveSlot)
        {
            // Writes the RNG position back so a reload resumes the same sequence. A null slot
            // keeps the current one, the schema is stamped with CurrentSchema, and the live state
            // object itself is returned.
            _state.RngState = _rng.State;
            _state.SaveSlot = saveSlot ?? _state.SaveSlot;
            _state.Schema = SaveCodec.CurrentSchema;
            return _state;
        }
    }
}
