/*
 * Serialises the mod's GameState into a JSON tree and then to text, and rebuilds a GameState from
 * such text. Encode walks the state top-down, building one JsonValue object per record, encounter,
 * pact and log entry, and hands the root to Json.Serialize. Decode parses with Json.Parse and
 * reads every field through getters that carry a default for absent keys. Decode then clamps
 * numbers into fixed ranges, casts clamped integers back to enums, skips entries lacking required
 * ids and collects warnings in its out list. Only the key names and the Round and Clean helpers
 * tie the two sides together, so a key renamed in one must be renamed in the other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Schedule1Opps.Core
{
    /// <summary>
    /// Converts game state to and from the save JSON schema and tolerates unknown fields and old or partial data. Loaded values are clamped into safe ranges rather than trusted, and unknown keys are ignored.
    /// </summary>
    public static class SaveCodec
    {
        /// <summary>The save schema version written by this build, and the newest one it fully understands.</summary>
        public const int CurrentSchema = 1;

        /// <summary>Encodes the game state to the save JSON schema, pretty printed when asked and compact otherwise.</summary>
        public static string Encode(GameState state, bool pretty)
        {
            // A null state is encoded as a fresh GameState, so the output still carries every
            // top-level key.
            if (state == null) state = new GameState();

            JsonValue root = JsonValue.NewObject();
            // The schema written is always CurrentSchema, whatever state.Schema holds, so a save
            // decoded from an older or newer schema is rewritten under the current number.
            root.Set("schema", CurrentSchema);
            root.Set("modVersion", state.ModVersion ?? "");
            root.Set("saveSlot", state.SaveSlot ?? "");
            // The long tick count is written as an invariant-culture string, and Decode reads it
            // back with long.TryParse. Keeping it out of a JSON number means a reader that holds
            // numbers as doubles cannot round it.
            root.Set("saveCreatedTicks", state.SaveCreatedTicks.ToString(CultureInfo.InvariantCulture));
            root.Set("lastDay", state.LastDay);
            root.Set("lastMinute", state.LastMinute);
            // Floats pass through Round, so a notoriety of 42.123456 is stored as 42.123, and the
            // value read back can differ slightly from the one in memory.
            root.Set("notoriety", Round(state.Notoriety));
            root.Set("notorietyOffset", Round(state.NotorietyOffset));
            // The ulong RNG state is likewise written as text; Decode reads it with GetUlong,
            // defaulting to 0.
            root.Set("rngState", state.RngState.ToString());
            root.Set("stats", EncodeStats(state.Stats));

            // Lists are written in their in-memory order and Decode appends in the same order, so
            // order survives a round trip apart from entries Decode drops.
            JsonValue records = JsonValue.NewArray();
            for (int i = 0; i < state.Records.Count; i++) records.Add(EncodeRecord(state.Records[i]));
            root.Set("records", records);

            JsonValue encounters = JsonValue.NewArray();
            for (int i = 0; i < state.Encounters.Count; i++) encounters.Add(EncodeEncounter(state.Encounters[i]));
            root.Set("encounters", encounters);

            JsonValue pacts = JsonValue.NewArray();
            for (int i = 0; i < state.Pacts.Count; i++)
            {
                // Pacts are written inline rather than through a helper. A null Members list
                // becomes an empty array and null member ids become empty strings, which Decode
                // later filters out.
                JsonValue node = JsonValue.NewObject();
                node.Set("id", state.Pacts[i].Id ?? "");
                node.Set("formedDay", state.Pacts[i].FormedDay);
                JsonValue members = JsonValue.NewArray();
                if (state.Pacts[i].Members != null)
                    for (int j = 0; j < state.Pacts[i].Members.Count; j++) members.Add(JsonValue.Of(state.Pacts[i].Members[j] ?? ""));
                node.Set("members", members);
                pacts.Add(node);
            }
            root.Set("pacts", pacts);

            // Null log text or kind is written as an empty string; Decode keeps every log node it
            // finds.
            JsonValue log = JsonValue.NewArray();
            for (int i = 0; i < state.Log.Count; i++)
            {
                JsonValue node = JsonValue.NewObject();
                node.Set("day", state.Log[i].Day);
                node.Set("text", state.Log[i].Text ?? "");
                node.Set("kind", state.Log[i].Kind ?? "");
                log.Add(node);
            }
            root.Set("log", log);

            // Layout is left to Json.Serialize; pretty only chooses indentation versus compact
            // output.
            return Json.Serialize(root, pretty);
        }

        /// <summary>Decodes the JSON text into a game state. Returns an empty state for null, empty, or unparseable text and notes what it dropped.</summary>
        public static GameState Decode(string text, out List<string> warnings)
        {
            // The warning list is created before any early return, so callers always receive a
            // non-null list, empty when nothing was dropped.
            warnings = new List<string>();
            GameState state = new GameState();
            // Null or empty text yields a default GameState and adds no warning.
            if (string.IsNullOrEmpty(text)) return state;

            JsonValue root;
            // Only parsing is guarded here. A malformed file gives the default state plus one
            // warning with the parser's message, and nothing partial is kept.
            try { root = Json.Parse(text); }
            catch (Exception e)
            {
                warnings.Add("Save file is not valid JSON: " + e.Message);
                return state;
            }

            // A missing or non-positive schema, and a schema above CurrentSchema, each add a
            // warning but do not stop the import. For example, schema 3 warns that unknown data
            // will be dropped and then reads the known keys as usual.
            int schema = root.GetInt("schema", 0);
            if (schema <= 0) warnings.Add("Save file has no schema number; importing what is readable.");
            else if (schema > CurrentSchema) warnings.Add("Save was written by a newer Schedule 1 Opps (schema " + schema + "). Unknown data will be dropped.");
            // The decoded state is stamped with CurrentSchema regardless of the number in the
            // file.
            state.Schema = CurrentSchema;
            state.ModVersion = root.GetString("modVersion", "");
            state.SaveSlot = root.GetString("saveSlot", "");

            long created;
            // If the ticks text is missing or not an integer, SaveCreatedTicks keeps its default;
            // a parsed negative value becomes 0.
            if (long.TryParse(root.GetString("saveCreatedTicks", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out created))
                state.SaveCreatedTicks = Math.Max(0, created);

            // Day and minute are floored at 0 but have no upper bound here.
            state.LastDay = Math.Max(0, root.GetInt("lastDay", 0));
            state.LastMinute = Math.Max(0, root.GetInt("lastMinute", 0));
            // Notoriety is held to 0–100 and its offset to −30–30, so a saved offset of 45 loads
            // as 30.
            state.Notoriety = Guard.Clamp(root.GetFloat("notoriety", 0f), 0f, 100f);
            state.NotorietyOffset = Guard.Clamp(root.GetFloat("notorietyOffset", 0f), -30f, 30f);
            state.RngState = root.GetUlong("rngState", 0);
            // DecodeStats turns a null node into a zeroed Stats.
            state.Stats = DecodeStats(root.Get("stats"));

            List<JsonValue> records = root.GetArray("records");
            for (int i = 0; i < records.Count; i++)
            {
                // DecodeRecord returns null both for non-object entries and for records without an
                // id. Only the missing id adds a warning; non-object entries are skipped silently.
                CustomerRecord record = DecodeRecord(records[i], warnings);
                if (record != null) state.Records.Add(record);
            }

            List<JsonValue> encounters = root.GetArray("encounters");
            for (int i = 0; i < encounters.Count; i++)
            {
                // Encounters missing an id or a recordId are dropped without a warning, and the
                // recordId is not checked against the loaded records.
                Encounter encounter = DecodeEncounter(encounters[i]);
                if (encounter != null) state.Encounters.Add(encounter);
            }

            List<JsonValue> pacts = root.GetArray("pacts");
            for (int i = 0; i < pacts.Count; i++)
            {
                JsonValue node = pacts[i];
                Pact pact = new Pact();
                pact.Id = node.GetString("id", "");
                pact.FormedDay = node.GetInt("formedDay", 0);
                List<JsonValue> members = node.GetArray("members");
                for (int j = 0; j < members.Count; j++)
                {
                    // Only non-empty string members count; numbers, nulls and empty strings are
                    // discarded, so a members array of ["a", 5, ""] keeps just "a".
                    string value = members[j] != null && members[j].Kind == JsonKind.String ? members[j].StringValue : "";
                    if (!string.IsNullOrEmpty(value)) pact.Members.Add(value);
                }
                // A pact needs an id and at least two surviving members. The example above has one
                // member, so that pact would be dropped with a warning. Member ids are not checked
                // against records.
                if (!string.IsNullOrEmpty(pact.Id) && pact.Members.Count >= 2) state.Pacts.Add(pact);
                else warnings.Add("Dropped an incomplete blood pact.");
            }

            List<JsonValue> log = root.GetArray("log");
            for (int i = 0; i < log.Count; i++)
            {
                JsonValue node = log[i];
                LogEntry entry = new LogEntry();
                // Log fields default to day 0 and empty strings and are not range-checked.
                entry.Day = node.GetInt("day", 0);
                entry.Text = node.GetString("text", "");
                entry.Kind = node.GetString("kind", "");
                state.Log.Add(entry);
            }
            return state;
        }

        /// <summary>
        /// Counters are written as ints and cash totals are rounded to three decimals; a null Stats
        /// is written as a new Stats.
        /// </summary>
        private static JsonValue EncodeStats(Stats stats)
        {
            if (stats == null) stats = new Stats();
            JsonValue node = JsonValue.NewObject();
            node.Set("dealsSeen", stats.DealsSeen);
            node.Set("grudgesCreated", stats.GrudgesCreated);
            node.Set("oppsBorn", stats.OppsBorn);
            node.Set("encountersResolved", stats.EncountersResolved);
            node.Set("tributesPaid", stats.TributesPaid);
            node.Set("threatsWon", stats.ThreatsWon);
            node.Set("threatsLost", stats.ThreatsLost);
            node.Set("kills", stats.Kills);
            node.Set("returns", stats.Returns);
            node.Set("gifts", stats.Gifts);
            node.Set("pactsFormed", stats.PactsFormed);
            node.Set("robberies", stats.Robberies);
            node.Set("bribesPaid", stats.BribesPaid);
            node.Set("cashRobbed", Round(stats.CashRobbed));
            node.Set("cashPaid", Round(stats.CashPaid));
            node.Set("cashTaken", Round(stats.CashTaken));
            return node;
        }

        /// <summary>
        /// Counters and cash totals default to 0 when absent and are not clamped, so negative
        /// values in the file load unchanged.
        /// </summary>
        private static Stats DecodeStats(JsonValue value)
        {
            Stats stats = new Stats();
            if (value == null) return stats;
            stats.DealsSeen = value.GetInt("dealsSeen", 0);
            stats.GrudgesCreated = value.GetInt("grudgesCreated", 0);
            stats.OppsBorn = value.GetInt("oppsBorn", 0);
            stats.EncountersResolved = value.GetInt("encountersResolved", 0);
            stats.TributesPaid = value.GetInt("tributesPaid", 0);
            stats.ThreatsWon = value.GetInt("threatsWon", 0);
            stats.ThreatsLost = value.GetInt("threatsLost", 0);
            stats.Kills = value.GetInt("kills", 0);
            stats.Returns = value.GetInt("returns", 0);
            stats.Gifts = value.GetInt("gifts", 0);
            stats.PactsFormed = value.GetInt("pactsFormed", 0);
            stats.Robberies = value.GetInt("robberies", 0);
            stats.BribesPaid = value.GetInt("bribesPaid", 0);
            stats.CashRobbed = value.GetFloat("cashRobbed", 0f);
            stats.CashPaid = value.GetFloat("cashPaid", 0f);
            stats.CashTaken = value.GetFloat("cashTaken", 0f);
            return stats;
        }

        /// <summary>
        /// Writes a customer record flat: profile fields and the record's own fields share one JSON
        /// object, with nested grudges, scars and memory as arrays. The profile's Day is stored
        /// under the key profileDay, which DecodeRecord reads back.
        /// </summary>
        private static JsonValue EncodeRecord(CustomerRecord record)
        {
            // A record with a null Profile is written with the fields of a new CustomerProfile.
            // Its id, if null, is written as an empty string, and DecodeRecord drops records with
            // an empty id.
            CustomerProfile p = record.Profile ?? new CustomerProfile();
            JsonValue node = JsonValue.NewObject();
            node.Set("id", p.Id ?? "");
            node.Set("name", p.Name ?? "");
            node.Set("drug", p.Drug ?? "");
            node.Set("standards", p.Standards);
            node.Set("affinity", Round(p.Affinity));
            node.Set("addiction", Round(p.Addiction));
            node.Set("relationship", Round(p.Relationship));
            node.Set("rawRelationship", Round(p.RawRelationship));
            node.Set("weeklySpend", Round(p.WeeklySpend));
            node.Set("ordersPerWeek", p.OrdersPerWeek);
            node.Set("completedDeliveries", p.CompletedDeliveries);
            node.Set("isPolice", p.IsPolice);
            node.Set("profileDay", p.Day);
            // Enums are written as integers, so the fixed upper bounds Decode clamps against must
            // follow any change to the enum members.
            node.Set("archetype", (int)record.Archetype);
            node.Set("status", (int)record.Status);
            node.Set("rank", record.Rank);
            node.Set("epithet", record.Epithet ?? "");
            node.Set("vendetta", (int)record.Vendetta);
            node.Set("createdDay", record.CreatedDay);
            node.Set("lastDealDay", record.LastDealDay);
            node.Set("lastRobbedDay", record.LastRobbedDay);
            node.Set("weaponId", record.WeaponId ?? "");
            node.Set("weaponName", record.WeaponName ?? "");
            node.Set("weaponRank", record.WeaponRank);
            node.Set("lastRelationshipDay", record.LastRelationshipDay);
            node.Set("lastRankUpDay", record.LastRankUpDay);
            node.Set("nextMoveDay", record.NextMoveDay);
            node.Set("lastMoveDay", record.LastMoveDay);
            node.Set("cowedUntilDay", record.CowedUntilDay);
            node.Set("pacifiedUntilDay", record.PacifiedUntilDay);
            node.Set("returnDay", record.ReturnDay);
            node.Set("defiance", record.Defiance);
            node.Set("failedThreats", record.FailedThreats);
            node.Set("timesSettled", record.TimesSettled);
            node.Set("robberies", record.Robberies);
            node.Set("timesKilled", record.TimesKilled);
            node.Set("returns", record.Returns);
            node.Set("lastTribute", Round(record.LastTribute));
            node.Set("totalPaid", Round(record.TotalPaid));
            node.Set("lastKnownRelationship", Round(record.LastKnownRelationship));
            node.Set("pactId", record.PactId ?? "");
            node.Set("warnedAtCap", record.WarnedAtCap);
            node.Set("hinted", record.Hinted);
            node.Set("lastCleanDealDay", record.LastCleanDealDay);
            node.Set("awaitingReturnEncounter", record.AwaitingReturnEncounter);

            JsonValue grudges = JsonValue.NewArray();
            for (int i = 0; i < record.Grudges.Count; i++)
            {
                Grudge g = record.Grudges[i];
                JsonValue item = JsonValue.NewObject();
                item.Set("kind", (int)g.Kind);
                item.Set("severity", Round(g.Severity));
                item.Set("day", g.Day);
                item.Set("count", g.Count);
                item.Set("note", g.Note ?? "");
                grudges.Add(item);
            }
            node.Set("grudges", grudges);

            JsonValue scars = JsonValue.NewArray();
            for (int i = 0; i < record.Scars.Count; i++)
            {
                JsonValue item = JsonValue.NewObject();
                item.Set("kind", (int)record.Scars[i].Kind);
                item.Set("day", record.Scars[i].Day);
                scars.Add(item);
            }
            node.Set("scars", scars);

            JsonValue memory = JsonValue.NewArray();
            for (int i = 0; i < record.Memory.Count; i++)
            {
                JsonValue item = JsonValue.NewObject();
                item.Set("day", record.Memory[i].Day);
                item.Set("text", record.Memory[i].Text ?? "");
                item.Set("milestone", record.Memory[i].Milestone);
                memory.Add(item);
            }
            node.Set("memory", memory);
            return node;
        }

        /// <summary>
        /// Rebuilds a record from one JSON object, taking each field from the node or from its
        /// default and clamping most of them; the id is the only required field.
        /// </summary>
        private static CustomerRecord DecodeRecord(JsonValue value, List<string> warnings)
        {
            if (value == null || value.Kind != JsonKind.Object) return null;
            string id = value.GetString("id", "");
            // A missing or empty id drops the whole record, grudges and memory included, with a
            // warning.
            if (string.IsNullOrEmpty(id)) { warnings.Add("Dropped a customer record without an id."); return null; }

            CustomerRecord record = new CustomerRecord();
            record.Profile = new CustomerProfile();
            record.Profile.Id = id;
            // Missing name and drug fall back to fixed placeholder strings rather than empty ones.
            record.Profile.Name = value.GetString("name", "Unnamed customer");
            record.Profile.Drug = value.GetString("drug", "Marijuana");
            // Standards default to 2 and are held to 0–4. Relationship defaults to 0.5 and is held
            // to 0–1; raw relationship defaults to 2.5 and is held to 0–5. Affinity is taken
            // unclamped.
            record.Profile.Standards = Guard.Clamp(value.GetInt("standards", 2), 0, 4);
            record.Profile.Affinity = value.GetFloat("affinity", 0f);
            record.Profile.Addiction = Guard.Clamp(value.GetFloat("addiction", 0f), 0f, 1f);
            record.Profile.Relationship = Guard.Clamp(value.GetFloat("relationship", 0.5f), 0f, 1f);
            record.Profile.RawRelationship = Guard.Clamp(value.GetFloat("rawRelationship", 2.5f), 0f, 5f);
            record.Profile.WeeklySpend = Math.Max(0f, value.GetFloat("weeklySpend", 0f));
            record.Profile.OrdersPerWeek = Math.Max(0, value.GetInt("ordersPerWeek", 0));
            record.Profile.CompletedDeliveries = Math.Max(0, value.GetInt("completedDeliveries", 0));
            record.Profile.Day = Math.Max(0, value.GetInt("profileDay", 0));
            record.Profile.IsPolice = value.GetBool("isPolice", false);

            // Each enum field is clamped to a fixed integer range before the cast, so an
            // out-of-range value such as archetype 9 becomes 6 rather than an undefined enum
            // value.
            record.Archetype = (Archetype)Guard.Clamp(value.GetInt("archetype", 0), 0, 6);
            // A police profile always loads as Badge, overriding whatever archetype was saved.
            if (record.Profile.IsPolice) record.Archetype = Archetype.Badge;

            record.Status = (OppStatus)Guard.Clamp(value.GetInt("status", 0), 0, 6);
            record.Rank = Guard.Clamp(value.GetInt("rank", 0), 0, 5);
            record.Epithet = value.GetString("epithet", "");
            record.Vendetta = (VendettaKind)Guard.Clamp(value.GetInt("vendetta", 0), 0, 4);
            record.CreatedDay = value.GetInt("createdDay", 0);
            // Absent last-event days default to -999, the until and return days to -1, and
            // NextMoveDay to 0. None of these are range-checked, unlike the counters below, which
            // are floored at 0.
            record.LastDealDay = value.GetInt("lastDealDay", -999);
            record.LastRobbedDay = value.GetInt("lastRobbedDay", -999);
            // Clean cuts the weapon id to 128 characters and the name to 80, so a 200-character id
            // keeps its first 128.
            record.WeaponId = Clean(value.GetString("weaponId", ""), 128);
            record.WeaponName = Clean(value.GetString("weaponName", ""), 80);
            record.WeaponRank = Guard.Clamp(value.GetInt("weaponRank", 0), 0, 5);
            record.LastRelationshipDay = value.GetInt("lastRelationshipDay", -999);
            record.LastRankUpDay = value.GetInt("lastRankUpDay", -999);
            record.NextMoveDay = value.GetInt("nextMoveDay", 0);
            record.LastMoveDay = value.GetInt("lastMoveDay", -999);
            record.CowedUntilDay = value.GetInt("cowedUntilDay", -1);
            record.PacifiedUntilDay = value.GetInt("pacifiedUntilDay", -1);
            record.ReturnDay = value.GetInt("returnDay", -1);
            record.Defiance = Math.Max(0, value.GetInt("defiance", 0));
            record.FailedThreats = Math.Max(0, value.GetInt("failedThreats", 0));
            record.TimesSettled = Math.Max(0, value.GetInt("timesSettled", 0));
            record.Robberies = Math.Max(0, value.GetInt("robberies", 0));
            record.TimesKilled = Math.Max(0, value.GetInt("timesKilled", 0));
            record.Returns = Math.Max(0, value.GetInt("returns", 0));
            record.LastTribute = Math.Max(0f, value.GetFloat("lastTribute", 0f));
            record.TotalPaid = Math.Max(0f, value.GetFloat("totalPaid", 0f));
            record.LastKnownRelationship = Guard.Clamp(value.GetFloat("lastKnownRelationship", 0.5f), 0f, 1f);
            record.PactId = value.GetString("pactId", "");
            record.WarnedAtCap = value.GetBool("warnedAtCap", false);
            record.Hinted = value.GetBool("hinted", false);
            record.LastCleanDealDay = value.GetInt("lastCleanDealDay", -999);
            record.AwaitingReturnEncounter = value.GetBool("awaitingReturnEncounter", false);

            List<JsonValue> grudges = value.GetArray("grudges");
            for (int i = 0; i < grudges.Count; i++)
            {
                JsonValue item = grudges[i];
                // A grudge with severity 0 or below, including one with no severity key, is
                // skipped before anything else is read. A severity of 150 is kept as 100, and a
                // count below 1 becomes 1.
                float severity = item.GetFloat("severity", 0f);
                if (severity <= 0f) continue;
                Grudge g = new Grudge();
                g.Kind = (GrudgeKind)Guard.Clamp(item.GetInt("kind", 0), 0, 9);
                g.Severity = Guard.Clamp(severity, 0f, 100f);
                g.Day = item.GetInt("day", 0);
                g.Count = Math.Max(1, item.GetInt("count", 1));
                g.Note = item.GetString("note", "");
                record.Grudges.Add(g);
            }

            List<JsonValue> scars = value.GetArray("scars");
            for (int i = 0; i < scars.Count; i++)
            {
                Scar scar = new Scar();
                // Scars and memory entries are always kept; only the scar kind is clamped, to 0–7,
                // while days, text and milestone flags load as saved.
                scar.Kind = (ScarKind)Guard.Clamp(scars[i].GetInt("kind", 0), 0, 7);
                scar.Day = scars[i].GetInt("day", 0);
                record.Scars.Add(scar);
            }

            List<JsonValue> memory = value.GetArray("memory");
            for (int i = 0; i < memory.Count; i++)
            {
                MemoryEntry entry = new MemoryEntry();
                entry.Day = memory[i].GetInt("day", 0);
                entry.Text = memory[i].GetString("text", "");
                entry.Milestone = memory[i].GetBool("milestone", false);
                record.Memory.Add(entry);
            }

            // Keep status consistent with rank: unranked records only watch, ranked ones are at least active.
            if (record.Rank == 0) record.Status = OppStatus.Watching;
            // This runs after every other field is read, so it overrides the saved status. For
            // example, rank 2 with status Watching loads as Active, while rank 0 with status
            // 4 loads as Watching.
            if (record.Rank > 0 && record.Status == OppStatus.Watching) record.Status = OppStatus.Active;
            return record;
        }

        /// <summary>
        /// Kind, chosen resolution and each option's kind are written as integers; option cost and
        /// risk are rounded to three decimals.
        /// </summary>
        private static JsonValue EncodeEncounter(Encounter encounter)
        {
            JsonValue node = JsonValue.NewObject();
            node.Set("id", encounter.Id ?? "");
            node.Set("recordId", encounter.RecordId ?? "");
            node.Set("kind", (int)encounter.Kind);
            node.Set("title", encounter.Title ?? "");
            node.Set("body", encounter.Body ?? "");
            node.Set("createdDay", encounter.CreatedDay);
            node.Set("expiresDay", encounter.ExpiresDay);
            node.Set("resolved", encounter.Resolved);
            node.Set("chosen", (int)encounter.Chosen);
            node.Set("outcomeText", encounter.OutcomeText ?? "");

            JsonValue options = JsonValue.NewArray();
            for (int i = 0; i < encounter.Options.Count; i++)
            {
                EncounterOption option = encounter.Options[i];
                JsonValue item = JsonValue.NewObject();
                item.Set("kind", (int)option.Kind);
                item.Set("label", option.Label ?? "");
                item.Set("hint", option.Hint ?? "");
                item.Set("cost", Round(option.Cost));
                item.Set("risk", Round(option.Risk));
                item.Set("enabled", option.Enabled);
                options.Add(item);
            }
            node.Set("options", options);
            return node;
        }

        /// <summary>
        /// Returns null, with no warning, for a non-object node or one lacking either id. Options
        /// keep cost at 0 or above and risk in 0–1, and an option saved without the enabled flag
        /// loads as enabled.
        /// </summary>
        private static Encounter DecodeEncounter(JsonValue value)
        {
            if (value == null || value.Kind != JsonKind.Object) return null;
            string id = value.GetString("id", "");
            string recordId = value.GetString("recordId", "");
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(recordId)) return null;

            Encounter encounter = new Encounter();
            encounter.Id = id;
            encounter.RecordId = recordId;
            // Kind, chosen and each option kind are clamped to 0–5 before the cast, so a saved 8
            // loads as 5.
            encounter.Kind = (EncounterKind)Guard.Clamp(value.GetInt("kind", 0), 0, 5);
            encounter.Title = value.GetString("title", "");
            encounter.Body = value.GetString("body", "");
            encounter.CreatedDay = value.GetInt("createdDay", 0);
            encounter.ExpiresDay = value.GetInt("expiresDay", 0);
            encounter.Resolved = value.GetBool("resolved", false);
            encounter.Chosen = (ResolutionKind)Guard.Clamp(value.GetInt("chosen", 0), 0, 5);
            encounter.OutcomeText = value.GetString("outcomeText", "");

            List<JsonValue> options = value.GetArray("options");
            for (int i = 0; i < options.Count; i++)
            {
                JsonValue item = options[i];
                EncounterOption option = new EncounterOption();
                option.Kind = (ResolutionKind)Guard.Clamp(item.GetInt("kind", 0), 0, 5);
                option.Label = item.GetString("label", "");
                option.Hint = item.GetString("hint", "");
                option.Cost = Math.Max(0f, item.GetFloat("cost", 0f));
                option.Risk = Guard.Clamp(item.GetFloat("risk", 0f), 0f, 1f);
                option.Enabled = item.GetBool("enabled", true);
                encounter.Options.Add(option);
            }
            return encounter;
        }

        /// <summary>
        /// Rounds through double precision to three decimal places, so 0.12345678 becomes about
        /// 0.123. Math.Round's default sends midpoints to the even digit. The cast back to float
        /// may leave noise in the last digits.
        /// </summary>
        private static float Round(float value)
        {
            return (float)Math.Round(value, 3);
        }

        /// <summary>
        /// Returns an empty string for null or empty input. Otherwise it truncates to maxLength
        /// characters without trimming, and a string of exactly maxLength characters is kept whole.
        /// </summary>
        private static string Clean(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }
    }
}
