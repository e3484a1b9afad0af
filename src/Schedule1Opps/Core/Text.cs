/*
 * Builds every player-facing line about grudge-holding rivals: nicknames, event story lines,
 * encounter titles and bodies, visit dialogue, option hints, outcome narratives and
 * remembered-grudge lines. Most methods branch on an event, encounter or resolution kind, or on
 * the kind of the record's dominant grudge. They then splice in the rival's name, a dollar figure
 * from Money and a drug word from DrugLabel or DrugAdjective. All variety comes from draws on the
 * caller's DeterministicRng, so how many draws each call makes affects what later calls on the
 * same generator pick. Epithet also writes into a caller-owned collection of nicknames already
 * handed out; apart from that and the fixed nickname arrays, nothing is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Schedule1Opps.Core
{
    /// <summary>
    /// Deterministic, flavored copy for Opps visits, epithets, births and resolutions.
    /// Static so every layer shares one voice.
    /// </summary>
    public static class Text
    {
        /// <summary>Formats a dollar amount the way the game writes money.</summary>
        public static string Money(float amount)
        {
            // Rounds to whole dollars with Math.Round's default round-half-to-even rule and
            // formats with the invariant culture, so no locale separators appear: 12.5 becomes
            // "$12", 13.5 becomes "$14" and 1234.4 becomes "$1234".
            return "$" + Math.Round(amount, 0).ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Maps a drug name, ignoring case, to the one-word adjective used in nicknames such as
        /// "The Crystal Purist"; null, empty or unlisted names give "Fine".
        /// </summary>
        public static string DrugAdjective(string drug)
        {
            // Null becomes the empty string before lower-casing, so the switch never dereferences
            // null, and "MDMA" and "mdma" match the same case.
            switch ((drug ?? "").ToLowerInvariant())
            {
                case "marijuana": return "Green";
                case "methamphetamine": return "Crystal";
                case "cocaine": return "Powder";
                case "mdma": return "Sweet";
                case "shrooms": return "Cap";
                case "heroin": return "Silk";
                default: return "Fine";
            }
        }

        /// <summary>
        /// Gives the short spoken name for a drug, matched the same case-insensitive way:
        /// "Methamphetamine" gives "meth", and null or unlisted names give the neutral "product".
        /// </summary>
        public static string DrugLabel(string drug)
        {
            switch ((drug ?? "").ToLowerInvariant())
            {
                case "methamphetamine": return "meth";
                case "marijuana": return "weed";
                case "cocaine": return "coke";
                case "mdma": return "MDMA";
                case "shrooms": return "shrooms";
                case "heroin": return "heroin";
                default: return "product";
            }
        }

        /// <summary>
        /// Picks a nickname from a pool chosen by the dominant grudge, starting at one random index
        /// and skipping names already in used. The pick is added to used, so passing the same
        /// collection for every rival keeps nicknames from repeating across rivals. It draws from
        /// rng exactly once whichever path it takes.
        /// </summary>
        public static string Epithet(CustomerRecord record, DeterministicRng rng,
            ICollection<string> used)
        {
            // With null, a throwaway list stands in, so nothing handed out before this call is
            // known and nothing chosen here is remembered afterwards.
            used = used ?? new List<string>();
            Grudge dominant = record.DominantGrudge();
            // A record with no grudges draws from the Neglected names.
            GrudgeKind kind = dominant != null ? dominant.Kind : GrudgeKind.Neglected;

            var pool = new List<string>();
            switch (kind)
            {
                case GrudgeKind.Shortchanged: pool.AddRange(ShortchangeEpithets); break;
                // CutProduct adds a drug-specific name ahead of the five shared ones, giving a
                // pool of six; for cocaine that name is "The Powder Purist".
                case GrudgeKind.CutProduct: pool.Add("The " + DrugAdjective(record.Profile.Drug) + " Purist"); pool.AddRange(CutProductEpithets); break;
                case GrudgeKind.Gouged: pool.AddRange(GougeEpithets); break;
                case GrudgeKind.Stiffed: pool.AddRange(StiffedEpithets); break;
                case GrudgeKind.Humiliated: pool.AddRange(HumiliatedEpithets); break;
                case GrudgeKind.Betrayed: pool.AddRange(BetrayedEpithets); break;
                case GrudgeKind.Robbed: pool.AddRange(RobberyEpithets); break;
                // Besides Neglected, the DefiedOfficer and Bribed kinds also land here and share
                // the Neglected names.
                default: pool.AddRange(NeglectedEpithets); break;
            }

            // Either scar puts a Revenant name at the front of the pool, so a scarred Gouged rival
            // has six candidates instead of five.
            if (record.HasScar(ScarKind.Scarred) || record.HasScar(ScarKind.Deathmarked))
            {
                pool.Insert(0, "The " + DrugAdjective(record.Profile.Drug) + " Revenant");
            }

            // Walk from a start and take the first candidate not already used.
            int start = rng.NextInt(0, pool.Count);
            // Walks the whole pool once, wrapping past the end: with five names and start 3 it
            // tries indices 3, 4, 0, 1 and 2 in that order, and returns the first one not yet
            // used.
            for (int i = 0; i < pool.Count; i++)
            {
                string candidate = pool[(start + i) % pool.Count];
                if (!used.Contains(candidate))
                {
                    // This adds to the caller's collection, which is how later calls learn that
                    // the name is taken.
                    used.Add(candidate);
                    return candidate;
                }
            }

            // Worst case: everything taken. Append the first name.
            string fallback = pool[start % pool.Count] + " of " + record.Name.Split(' ')[0];
            // The code only gets here when every pool name is already in used. The name at the
            // start index gets " of " plus the first word of record.Name, so "Light Bag" for a
            // rival whose name begins "Alex" becomes "Light Bag of Alex". That result is recorded
            // as used too.
            used.Add(fallback);
            return fallback;
        }

        /// <summary>The little story line written when something is born or ends.</summary>
        public static string Birth(EngineEventKind kind, CustomerRecord record, string partner)
        {
            // Writes the story line for an engine event; only OppBorn reads the epithet and only
            // PactFormed reads partner.
            string who = record.Name;
            string epithet = record.Epithet;
            switch (kind)
            {
                case EngineEventKind.OppBorn:
                    // Reads record.Epithet as stored, so the nickname must be assigned before this
                    // call; a null epithet concatenates as an empty pair of quotes.
                    return who + " has stopped being reasonable. They are calling you \"" + epithet +
                           "\" now — " + Archetypes.VendettaBlurb(record.Vendetta) + ".";
                case EngineEventKind.Returned:
                    return who + " is back. The grave you put them in did not hold, and the grudge came back with them.";
                case EngineEventKind.Turned:
                    return who + " is off the warpath. For now, they are yours.";
                case EngineEventKind.PactFormed:
                    return who + " and " + partner + " have merged their grudges into one bill.";
                case EngineEventKind.Escalation:
                    // Both the numeral and the title come from record.Rank at the time of the
                    // call, so the rank must already be raised.
                    return who + " has climbed to Rank " + Roman(record.Rank) + " — " +
                           Archetypes.RankTitle(record.Rank) + ".";
                default:
                    // Kinds with no story line here, such as Retired or Warning, yield just the
                    // name.
                    return who;
            }
        }

        /// <summary>
        /// Numerals cover ranks one to five only; any other value, such as 0 or 6, prints as plain
        /// digits.
        /// </summary>
        public static string Roman(int rank)
        {
            switch (rank)
            {
                case 1: return "I";
                case 2: return "II";
                case 3: return "III";
                case 4: return "IV";
                case 5: return "V";
                default: return rank.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>"Rank IV — title", or "Watching" below rank one.</summary>
        public static string RankLine(CustomerRecord record)
        {
            // Rank zero or below means the rival is not yet ranked, so it prints "Watching" and
            // never produces a "Rank 0" line.
            if (record.Rank <= 0) return "Watching";
            return "Rank " + Roman(record.Rank) + " — " + Archetypes.RankTitle(record.Rank);
        }

        /// <summary>
        /// Titles use DisplayName rather than Name, and the ReturnFromDeath and BloodPact titles
        /// leave the rival unnamed.
        /// </summary>
        public static string EncounterTitle(EncounterKind kind, CustomerRecord record)
        {
            switch (kind)
            {
                case EncounterKind.Demand: return record.DisplayName + " wants a word";
                case EncounterKind.Ultimatum: return record.DisplayName + " has been talking";
                case EncounterKind.Shakedown: return record.DisplayName + " brought company";
                case EncounterKind.ReturnFromDeath: return "The grave did not hold";
                case EncounterKind.BloodPact: return "A joint bill";
                case EncounterKind.TruceOffer: return record.DisplayName + " wants to bury it";
                default: return record.DisplayName;
            }
        }

        /// <summary>
        /// Builds the body text of an encounter card. Only Demand draws from rng, once, to choose
        /// among three wordings; every other kind returns fixed text and uses no draw. The amount
        /// and expiresDay values appear only where the text names a price or a deadline.
        /// </summary>
        public static string EncounterBody(EncounterKind kind, CustomerRecord record, float amount,
            int expiresDay, string partner, DeterministicRng rng)
        {
            string who = record.Name;
            // Without an epithet the rival's own name stands in, so the first Demand wording never
            // prints an empty nickname.
            string epithet = string.IsNullOrEmpty(record.Epithet) ? who : record.Epithet;
            string money = Money(amount);
            // An expiresDay of 12 gives "Day 12", written with invariant digits.
            string due = "Day " + expiresDay.ToString(CultureInfo.InvariantCulture);
            // The drug word is only used by the third Demand wording.
            string drug = DrugLabel(record.Profile.Drug);

            switch (kind)
            {
                case EncounterKind.Demand:
                    // Each of the three wordings embeds DemandReason, so the stated reason follows
                    // the dominant grudge.
                    switch (rng.NextInt(0, 3))
                    {
                        case 0:
                            return "\"" + DemandReason(record) + "\" " + who + " doesn't raise their voice. They name a number: " + money +
                                   " by " + due + ". Word is " + epithet + " keeps a list, and your name is at the top.";
                        case 1:
                            return "You find " + who + " waiting where you park. \"" + DemandReason(record) + " I want " + money +
                                   " by " + due + ".\" They do not raise their voice. \"You know what it's for.\"";
                        default:
                            return "A folded note, your name spelled right for once. " + DemandReason(record) + " The number at the bottom is " + money +
                                   " by " + due + ". " + who + " has been telling people about the " + drug + " you sold them.";
                    }

                case EncounterKind.Ultimatum:
                    return "Three of your regulars went quiet this week. " + who + " smiles when you pass. They want " + money + " by " + due + ", or the quiet spreads.";

                case EncounterKind.Shakedown:
                    // Shakedown names a price but no deadline, so expiresDay goes unused for this
                    // kind.
                    return who + " brought company. Nobody mentions the bag in their hand. " + money + " buys you a week of being strangers.";

                case EncounterKind.ReturnFromDeath:
                    return "You watched " + who + " go down. You were sure of it. Now they are standing at the end of the block with a new scar and an old grudge, and they are smiling at you.";

                case EncounterKind.BloodPact:
                    return who + " and " + partner + " are drinking together. Two separate grudges just became one bill: " + money +
                           ". Pay it, or find out what two people who hate you can organise.";

                case EncounterKind.TruceOffer:
                    return who + " wants to talk. No number this time. They are offering to bury it — if you can look them in the eye.";

                default:
                    return who + " is waiting.";
            }
        }

        /// <summary>Why the Opp says you owe them, from their dominant grudge.</summary>
        public static string DemandReason(CustomerRecord record)
        {
            // A null record and a record with no grudges both fall back to the generic line.
            if (record == null) return "You owe me.";
            Grudge dominant = record.DominantGrudge();
            if (dominant == null) return "You owe me.";
            string drug = DrugLabel(record.Profile.Drug);
            switch (dominant.Kind)
            {
                case GrudgeKind.Shortchanged: return (string.IsNullOrEmpty(dominant.Note) ? "I paid for a full bag and got short weight." : "I paid for a full bag and it was " + dominant.Note + ".");
                case GrudgeKind.CutProduct: return "That " + drug + " you sold me was not the grade you promised.";
                case GrudgeKind.Gouged: return "You charged me more than everyone else and I found out.";
                case GrudgeKind.Stiffed: return "I waited with the money in my hand and you never showed.";
                case GrudgeKind.Neglected: return "You forgot I existed until you needed something.";
                case GrudgeKind.Humiliated: return "You made me look small, and people saw it.";
                case GrudgeKind.Betrayed: return "I paid you and you still did me over.";
                case GrudgeKind.Robbed: return "You put a gun in my face and emptied my pockets.";
                case GrudgeKind.DefiedOfficer: return "You put hands on an officer.";
                case GrudgeKind.Bribed: return "You think that cash bought you a clean slate?";
                default: return "You owe me.";
            }
        }

        /// <summary>
        /// Writes the opening line of a face-to-face visit. A pending return from death outranks
        /// any grudge; after that, the dominant grudge picks a pair of lines. Null records and
        /// records without grudges get a generic opener. Every path draws from rng exactly once.
        /// </summary>
        public static string VisitOpening(CustomerRecord record, DeterministicRng rng)
        {
            if (record == null) return DefaultOpening(rng);
            // Both conditions must hold: a record awaiting its return encounter with TimesKilled
            // at zero falls through to the grudge lines.
            if (record.AwaitingReturnEncounter && record.TimesKilled > 0)
            {
                // A draw of 0 picks the second wording and any other value picks the first; every
                // two-way choice in this file follows the same rule.
                return rng.NextInt(0, 2) != 0
                    ? "I came back. You owe me for that, and then some."
                    : "You thought I'd stay dead? We need to talk about what you did.";
            }

            Grudge dominant = record.DominantGrudge();
            if (dominant == null) return DefaultOpening(rng);

            switch (dominant.Kind)
            {
                case GrudgeKind.Shortchanged:
                    return rng.NextInt(0, 2) != 0
                        ? "I counted it when I got home. You owe me."
                        : "You shorted me a whole bag and kept the difference.";
                case GrudgeKind.CutProduct:
                    return rng.NextInt(0, 2) != 0
                        ? "You sold me garbage and called it top shelf."
                        : "That wasn't the " + DrugLabel(record.Profile.Drug) + " you promised me.";
                case GrudgeKind.Gouged:
                    return rng.NextInt(0, 2) != 0
                        ? "You saw me coming, didn't you."
                        : "I found out what you charged everyone else.";
                case GrudgeKind.Stiffed:
                    return rng.NextInt(0, 2) != 0
                        ? "You cost me a day I'm not getting back."
                        : "I waited with the money in my hand. You never showed.";
                case GrudgeKind.Neglected:
                    return rng.NextInt(0, 2) != 0
                        ? "I had to go elsewhere because of you."
                        : "You forgot about me. Like I was nobody.";
                case GrudgeKind.Humiliated:
                    return rng.NextInt(0, 2) != 0
                        ? "People saw what you did. I had to live that down."
                        : "You told me no like I was nobody, in front of people.";
                case GrudgeKind.Betrayed:
                    return rng.NextInt(0, 2) != 0
                        ? "You took my money and sold me out."
                        : "I paid you and you still did me over.";
                case GrudgeKind.Robbed:
                    return rng.NextInt(0, 2) != 0
                        ? "You put a gun in my face. That came out of my rent."
                        : "Hey. I had to cover medical bills after what you did.";
                case GrudgeKind.DefiedOfficer:
                    return rng.NextInt(0, 2) != 0
                        ? "You think a badge forgets?"
                        : "You put hands on an officer.";
                case GrudgeKind.Bribed:
                    return rng.NextInt(0, 2) != 0
                        ? "I took your cash and I'm still here."
                        : "You think that money bought you a clean slate?";
                default:
                    return DefaultOpening(rng);
            }
        }

        /// <summary>
        /// Writes the money demand for a visit, with the same priority order and one-draw pattern
        /// as VisitOpening. The amount is formatted once up front so that the null-record path can
        /// still quote it.
        /// </summary>
        public static string VisitDemand(CustomerRecord record, float amount, DeterministicRng rng)
        {
            string money = Money(amount);
            if (record == null) return DefaultDemand(money, rng);
            // This uses the same return-from-death check as VisitOpening, so the opening and the
            // demand of one visit speak to the same grievance.
            if (record.AwaitingReturnEncounter && record.TimesKilled > 0)
            {
                return rng.NextInt(0, 2) != 0
                    ? money + ". For the grave, the comeback and the inconvenience."
                    : "Dying isn't free. " + money + " covers the funeral you owe me for.";
            }

            Grudge dominant = record.DominantGrudge();
            if (dominant == null) return DefaultDemand(money, rng);

            // DefiedOfficer and Bribed get their own demands here, unlike in Epithet, where they
            // share the Neglected names.
            switch (dominant.Kind)
            {
                case GrudgeKind.Shortchanged:
                    return rng.NextInt(0, 2) != 0
                        ? "I want " + money + " for the bag you shorted. Right now."
                        : "You shorted me. " + money + " makes the weight right.";
                case GrudgeKind.CutProduct:
                    return rng.NextInt(0, 2) != 0
                        ? money + " for the batch you ruined. Don't make me ask twice."
                        : "You sold me " + DrugLabel(record.Profile.Drug) + " that wasn't worth half. " + money + " covers the difference.";
                case GrudgeKind.Gouged:
                    return rng.NextInt(0, 2) != 0
                        ? money + ". The difference between my price and everyone else's. Now."
                        : "You overcharged me " + money + ". I want it back.";
                case GrudgeKind.Stiffed:
                    return rng.NextInt(0, 2) != 0
                        ? "A wasted trip isn't free. " + money + ", unless you wanna settle this now."
                        : "You cost me a day standing around. " + money + ".";
                case GrudgeKind.Neglected:
                    return rng.NextInt(0, 2) != 0
                        ? money + " for the months you forgot I existed."
                        : "I had to take my business elsewhere. " + money + " covers what that cost me.";
                case GrudgeKind.Humiliated:
                    return rng.NextInt(0, 2) != 0
                        ? "People are still laughing. " + money + " buys my silence."
                        : "You made a scene. " + money + " and we forget it happened.";
                case GrudgeKind.Betrayed:
                    return rng.NextInt(0, 2) != 0
                        ? money + ". My money back, plus what your word was worth."
                        : "I paid you, and you still cheated me. " + money + " makes us even.";
                case GrudgeKind.Robbed:
                    return rng.NextInt(0, 2) != 0
                        ? "You owe me " + money + " for what you took. Unless you wanna settle this now."
                        : "Medical bills, lost wages, the whole mess. " + money + " settles it.";
                case GrudgeKind.DefiedOfficer:
                    return rng.NextInt(0, 2) != 0
                        ? money + " and we call it a misunderstanding."
                        : "Assaulting an officer has a price. " + money + ".";
                case GrudgeKind.Bribed:
                    return rng.NextInt(0, 2) != 0
                        ? money + ". Consider it the rest of the bribe."
                        : "That cash wasn't enough. " + money + " is.";
                default:
                    return DefaultDemand(money, rng);
            }
        }

        /// <summary>
        /// Picks a generic opener with one draw among four lines; any draw other than 0, 1 or 2
        /// gives the last line.
        /// </summary>
        private static string DefaultOpening(DeterministicRng rng)
        {
            switch (rng.NextInt(0, 4))
            {
                case 0: return "We need to talk.";
                case 1: return "I've been looking for you.";
                case 2: return "You've been avoiding me.";
                default: return "Don't walk away.";
            }
        }

        /// <summary>
        /// Makes the same four-way pick for demands; money arrives already formatted.
        /// </summary>
        private static string DefaultDemand(string money, DeterministicRng rng)
        {
            switch (rng.NextInt(0, 4))
            {
                case 0: return "You owe me " + money + ". Right now.";
                case 1: return "The number is " + money + ". Don't make me repeat it.";
                case 2: return "I didn't walk all this way for an apology. " + money + ".";
                default: return "Pay me " + money + " and I'll leave.";
            }
        }

        /// <summary>
        /// Only Refuse draws from rng; every other outcome returns a fixed line, Ignore falls to
        /// the default, and record is never read.
        /// </summary>
        public static string VisitFarewell(CustomerRecord record, ResolutionKind kind,
            DeterministicRng rng)
        {
            switch (kind)
            {
                case ResolutionKind.PayTribute:
                    return "Smart. Don't make me come back.";
                case ResolutionKind.Refuse:
                    return rng.NextInt(0, 2) != 0
                        ? "That's what I thought you'd say."
                        : "I'll remember that.";
                case ResolutionKind.Threaten:
                    return "We both know how this ends.";
                case ResolutionKind.Turn:
                    return "Maybe you're not so bad after all.";
                case ResolutionKind.CutLoose:
                    return "Then we're done.";
                default:
                    return "Same time next time.";
            }
        }

        /// <summary>
        /// Writes the hint shown under each option. The cost goes through Money, and the pact flag
        /// appends a label. Risk is read as a fraction: 0.35 shows "35%", and 0.125 becomes 12.5
        /// and rounds to even as "12%". Ignore lands on the default hint.
        /// </summary>
        public static string OptionHint(ResolutionKind kind, CustomerRecord record, float cost,
            float risk, bool pact)
        {
            switch (kind)
            {
                case ResolutionKind.PayTribute:
                    return "Pays " + Money(cost) + (pact ? " (blood-pact price)" : "") + ". Buys quiet, and proves you can be bought.";
                case ResolutionKind.Refuse:
                    return "Costs nothing. They will remember the word no.";
                case ResolutionKind.Threaten:
                    return "Roughly " + ((int)Math.Round(risk * 100f)).ToString() + "% odds. Fail and everyone hears about it.";
                case ResolutionKind.Turn:
                    return "Ends the grudge for real — if they believe you.";
                case ResolutionKind.CutLoose:
                    return "Walk away from them as a customer. They keep the story.";
                default:
                    return "Let the deadline pass. Counts as a refusal.";
            }
        }

        /// <summary>
        /// Gives the short outcome label; Ignore, being the default case, reads "Ignored".
        /// </summary>
        public static string ResolutionTitle(ResolutionKind kind)
        {
            switch (kind)
            {
                case ResolutionKind.PayTribute: return "Paid";
                case ResolutionKind.Refuse: return "Refused";
                case ResolutionKind.Threaten: return "Threatened";
                case ResolutionKind.Turn: return "Truce";
                case ResolutionKind.CutLoose: return "Cut loose";
                default: return "Ignored";
            }
        }

        /// <summary>
        /// One draw picks among three lines, and only the first of them quotes the amount.
        /// </summary>
        public static string PayNarrative(CustomerRecord record, float amount, DeterministicRng rng)
        {
            switch (rng.NextInt(0, 3))
            {
                case 0:
                    return "\"Smart,\" " + record.Name + " says, and " + Money(amount) + " disappears into a jacket. You have bought quiet. They will remember the price.";
                case 1:
                    return record.Name + " counts it twice, slowly, watching you the whole time. \"See you around,\" they say, and mean it.";
                default:
                    return "The money changes hands. Nobody shakes. " + record.Name + " is already looking past you, at whoever is next.";
            }
        }

        public static string RefuseNarrative(CustomerRecord record, bool ignored,
            DeterministicRng rng)
        {
            // An ignored deadline returns before drawing and leaves the generator untouched, while
            // a spoken refusal draws once.
            if (ignored)
                return "The deadline passes. Nothing happens, which is worse. " + record.Name + " adds it to the list and gets on with their day.";
            if (rng.NextInt(0, 2) == 0)
                return "\"I didn't think you would,\" " + record.Name + " says. They sound pleased, which is the worst part.";
            return "You say no. " + record.Name + " nods like they expected it, and writes something down.";
        }

        public static string ThreatenNarrative(CustomerRecord record, bool success,
            DeterministicRng rng)
        {
            // Success draws once to pick one of two lines; failure returns its single line without
            // drawing.
            if (success)
            {
                if (rng.NextInt(0, 2) == 0)
                    return "You lean in. Whatever is in your face is enough. " + record.Name + " steps back, and stays back.";
                return "You don't raise your voice. You don't have to. " + record.Name + " finds somewhere else to be.";
            }
            return "You lean in. " + record.Name + " laughs — a real one, loud enough for the street. By morning, everyone knows you tried.";
        }

        public static string BribePaid(CustomerRecord record, float amount)
        {
            // A null record falls back to "The officer"; both bribe lines are written for a male
            // officer.
            string officer = record != null ? record.Name : "The officer";
            return "\"" + Money(amount) + ", and this never happened,\" " + officer +
                   " says, already folding it away. The cuffs stay open. He will remember the price long after he forgets the crime.";
        }

        public static string BribeRefused(CustomerRecord record)
        {
            string officer = record != null ? record.Name : "The officer";
            return officer + " waits for an answer, gets none, and does his job. The paperwork is the point. Somewhere behind the badge, your name just moved up a list.";
        }

        public static string RobberyNarrative(CustomerRecord record, float amount,
            DeterministicRng rng)
        {
            // A null record is named "them" in all three wordings.
            string who = record != null ? record.Name : "them";
            string money = Money(amount);
            switch (rng.NextInt(0, 3))
            {
                case 0:
                    return "You put the gun in " + who + "'s face and took " + money + ". They did not argue. They will remember the exact shape of it.";
                case 1:
                    return who + " hands over " + money + " without a word. You are already walking away. They are already planning what comes next.";
                default:
                    return "The barrel does the talking. " + money + " changes hands, and " + who + " files it away with your name on it.";
            }
        }

        public static string TurnNarrative(CustomerRecord record)
        {
            return "They listen. Then they nod, once. \"All right. For real this time.\" Neither of you believes the other, but you shake on it. " +
                   record.Name + " is yours now.";
        }

        public static string CutLooseNarrative(CustomerRecord record)
        {
            return "You tell " + record.Name + " you are done with them. They take it quietly, which is somehow worse than a threat.";
        }

        public static string GiftNarrative(CustomerRecord record, float amount, bool pacified)
        {
            // The pacified flag picks between the settled line and the merely cooler one; no draw
            // is made.
            if (pacified)
                return record.Name + " takes the " + Money(amount) + " without counting it. \"We're square,\" they say. You both know that is not how this works.";
            return "You send " + Money(amount) + " with no note. " + record.Name + " keeps it. The temperature drops a degree.";
        }

        /// <summary>One remembered grudge as a dated line.</summary>
        public static string GrudgeMemory(GrudgeKind kind, int day, string detail)
        {
            // Writes a dated memory line starting "Day 4 — " for day 4, and uses detail in three
            // ways. CutProduct and Robbed splice it in bare as the thing sold or taken.
            // Shortchanged, DefiedOfficer and Bribed add it in brackets through Suffix. The other
            // kinds ignore it. For example, Shortchanged on day 4 with detail "2g" gives "Day 4 —
            // the bag was light and you both knew it (2g)."
            string when = "Day " + day.ToString(CultureInfo.InvariantCulture);
            switch (kind)
            {
                case GrudgeKind.Shortchanged: return when + " — the bag was light and you both knew it" + Suffix(detail) + ".";
                case GrudgeKind.CutProduct: return when + " — you sold " + detail + " that wasn't worth the wrapper.";
                case GrudgeKind.Gouged: return when + " — you squeezed them on price and smiled while you did it.";
                case GrudgeKind.Stiffed: return when + " — you never showed. They waited anyway.";
                case GrudgeKind.Neglected: return when + " — they waited and you forgot them.";
                case GrudgeKind.Humiliated: return when + " — you tried to scare them. It didn't work.";
                case GrudgeKind.DefiedOfficer: return when + " — you made an officer work for it. The badge remembers" + Suffix(detail) + ".";
                case GrudgeKind.Bribed: return when + " — you paid him. Now he knows exactly what you are worth" + Suffix(detail) + ".";
                case GrudgeKind.Betrayed: return when + " — you paid them off, then did it again.";
                case GrudgeKind.Robbed: return when + " — you took " + detail + " at gunpoint. I remember the gun.";
                default: return when + " — something changed.";
            }
        }

        private static string Suffix(string detail)
        {
            // A null or empty detail adds nothing, so the bracketed lines still end on a plain
            // full stop.
            return string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")";
        }

        public static string ScarBlurb(ScarKind kind)
        {
            // Scar descriptions come straight from Mechanics.ScarEffect, so each scar has a single
            // wording.
            return Mechanics.ScarEffect(kind);
        }

        public static string ScarName(ScarKind kind)
        {
            switch (kind)
            {
                case ScarKind.Scarred: return "Scarred";
                case ScarKind.MissingEar: return "Missing Ear";
                case ScarKind.BurnMark: return "Burn Mark";
                case ScarKind.IronJaw: return "Iron Jaw";
                case ScarKind.LooseLips: return "Loose Lips";
                case ScarKind.Oathbreaker: return "Oathbreaker";
                case ScarKind.TwiceBetrayed: return "Twice Betrayed";
                case ScarKind.Deathmarked: return "Deathmarked";
                // Values without a name here print their enum identifier.
                default: return kind.ToString();
            }
        }

        public static string GrudgeName(GrudgeKind kind)
        {
            switch (kind)
            {
                case GrudgeKind.Shortchanged: return "short weight";
                case GrudgeKind.CutProduct: return "cut product";
                case GrudgeKind.Gouged: return "price gouging";
                case GrudgeKind.Stiffed: return "being stood up";
                case GrudgeKind.Neglected: return "being forgotten";
                // Humiliated is worded as "being threatened", in line with its memory line about a
                // scare that failed.
                case GrudgeKind.Humiliated: return "being threatened";
                case GrudgeKind.Betrayed: return "a broken promise";
                case GrudgeKind.Robbed: return "being robbed at gunpoint";
                case GrudgeKind.DefiedOfficer: return "defying a cop";
                case GrudgeKind.Bribed: return "being bought off";
                // Unlisted values print their identifier in lower case.
                default: return kind.ToString().ToLowerInvariant();
            }
        }

        /// <summary>
        /// Each nickname list holds five names. Once all five are in the shared used collection,
        /// Epithet falls back to the "of first-name" form for that grudge kind, unless a Purist or
        /// Revenant extra is still free.
        /// </summary>
        private static readonly string[] ShortchangeEpithets =
        {
            "Short Weight", "The Counter", "Light Bag", "The Tally", "Half Measure"
        };

        private static readonly string[] CutProductEpithets =
        {
            "Chalk Tooth", "The Inspector", "Fine Print", "The Sniff Test", "Bad Batch"
        };

        private static readonly string[] GougeEpithets =
        {
            "The Mark", "Price Tag", "Deep Pockets", "The Receipt", "Full Price"
        };

        private static readonly string[] StiffedEpithets =
        {
            "The Waiting Man", "Wasted Trip", "The No-Show", "Last Call", "Empty Corner"
        };

        private static readonly string[] NeglectedEpithets =
        {
            "The Quiet Client", "Left Behind", "The Forgotten", "Empty Chair", "Old Number"
        };

        private static readonly string[] HumiliatedEpithets =
        {
            "Loose Jaw", "The Loud One", "Bad Memory", "The Storyteller", "Big Mouth"
        };

        private static readonly string[] BetrayedEpithets =
        {
            "Twice Shy", "The Oath", "Second Time", "The Broken Word", "Paid In Full"
        };

        private static readonly string[] RobberyEpithets =
        {
            "The Gun", "Point Blank", "The Collection", "Cold Steel", "The Debt Collector"
        };
    }
}
