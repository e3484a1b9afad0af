/*
 * The opps engine fed the way a shell feeds it: customers, deals, robberies, deaths, officers and
 * game days, read back through its events, results and records. Also the save codec's round trip
 * and warnings, the weapon picker and the text builders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Schedule1Opps.Core;
using Xunit;

public class Schedule1OppsTests
{
    /// <summary>
    /// Cash on hand passed to ticks and payments. It is large enough that only the tests that pass
    /// a smaller figure run short of money.
    /// </summary>
    const float Cash = 5000f;

    /// <summary>
    /// Every engine starts from the default BalanceConfig and seed 42, so the random outcomes
    /// pinned below, such as the won and lost threats, repeat on each run.
    /// </summary>
    static OppsEngine NewEngine() => OppsEngine.CreateNew(new BalanceConfig(), "slot", 42, "1.0");

    /// <summary>A regular: ten deliveries, three orders and $400 a week, so a Veteran.</summary>
    static CustomerProfile Customer(string id, float relationship = 0.6f) => new CustomerProfile
    {
        Id = id, Name = "Cust " + id, Drug = "Cocaine", Relationship = relationship, RawRelationship = relationship * 5f,
        CompletedDeliveries = 10, OrdersPerWeek = 3, WeeklySpend = 400f, Standards = 2,
    };

    /// <summary>Registers a customer and stands them up twice, which makes an opp.</summary>
    static CustomerRecord StiffedOpp(OppsEngine engine, string id, int day, float relationship = 0.6f)
    {
        // The profile is registered first. The two cancellations on the same day then make an opp
        // at default balance: two Stiffed grudges of 29 each, the score of 58 checked near the
        // end.
        engine.ObserveCustomer(Customer(id, relationship), day);
        engine.ObserveDeal(new DealObservation { CustomerId = id, Cancelled = true }, day);
        engine.ObserveDeal(new DealObservation { CustomerId = id, Cancelled = true }, day);
        return engine.State.Find(id);
    }

    /// <summary>
    /// Null when the record holds no grudge of that kind.
    /// </summary>
    static Grudge GrudgeOf(CustomerRecord record, GrudgeKind kind) => record.Grudges.FirstOrDefault(g => g.Kind == kind);

    /// <summary>
    /// Draining empties the engine's event queue, so each call sees only the events raised since
    /// the previous drain.
    /// </summary>
    static List<EngineEventKind> Kinds(OppsEngine engine) => engine.DrainEvents().Select(e => e.Kind).ToList();

    /// <summary>Two opps born on day 1, who join in a blood pact on day 3.</summary>
    static Pact PactOfTwo(OppsEngine engine)
    {
        StiffedOpp(engine, "ray", 1);
        StiffedOpp(engine, "kim", 1);
        // Assert.Single fails unless exactly one pact exists once day 3 has passed.
        engine.TickDay(2, Cash, false);
        engine.TickDay(3, Cash, false);
        return Assert.Single(engine.State.Pacts);
    }

    /// <summary>An opp born on day 1 whose demand opens on day 3.</summary>
    static (OppsEngine, CustomerRecord, Encounter) DemandOnDay3()
    {
        OppsEngine engine = NewEngine();
        CustomerRecord ray = StiffedOpp(engine, "ray", 1);
        // By day 3, two days after ray's birth, the engine has opened a Demand encounter, which
        // callers read from PendingEncounter.
        engine.TickDay(2, Cash);
        engine.TickDay(3, Cash);
        return (engine, ray, engine.PendingEncounter);
    }

    // ----- O1 Save and load -----

    [Fact]
    public void SaveLoadsBackUnchangedAndTheRandomSequenceGoesOn()
    {
        // The saved state covers two opps, a robbery of a customer not yet registered, a death
        // with a nine-day return, an assaulted officer and three ticks. Pacts and a pending
        // encounter are therefore in the save.
        OppsEngine engine = NewEngine();
        CustomerRecord ray = StiffedOpp(engine, "ray", 1);
        // Quotes, a backslash, a non-ASCII letter, a newline, a tab and a control character make
        // the name exercise the escapes the JSON writer needs.
        ray.Profile.Name = "Ray \"Quiet\" Ünal\\\n\t\u0001";
        StiffedOpp(engine, "kim", 1);
        engine.ObserveRobbery(new RobberyObservation { Day = 1, CustomerId = "lee", AmountTaken = 50f, CashOnHand = 80f });
        engine.ObserveCustomer(Customer("lee"), 1);
        engine.ObserveDeath("lee", 1, 9);
        engine.ObserveOfficer(new OfficerObservation { Kind = OfficerIncident.Assaulted, OfficerId = "cop", Name = "Officer Dunn", Day = 1 });
        for (int day = 2; day <= 4; day++) engine.TickDay(day, Cash);
        Assert.NotNull(engine.PendingEncounter);
        Assert.NotEmpty(engine.State.Pacts);

        // The two Encode flags give two renderings. The state is decoded from the false rendering
        // and must re-encode to the same true rendering, so no field is lost either way.
        string text = SaveCodec.Encode(engine.Export("slot"), true);
        GameState decoded = SaveCodec.Decode(SaveCodec.Encode(engine.Export("slot"), false), out List<string> warnings);
        var importWarnings = new List<string>();
        OppsEngine loaded = OppsEngine.Import(decoded, new BalanceConfig(), "1.0", importWarnings);

        Assert.Empty(warnings);
        Assert.Empty(importWarnings);
        Assert.Equal(text, SaveCodec.Encode(loaded.Export("slot"), true));
        Assert.Equal(ray.Profile.Name, loaded.State.Find("ray").Profile.Name);
        // The random generator's state travels in the save, so the loaded engine draws the same
        // numbers as the original from here on.
        for (int i = 0; i < 5; i++) Assert.Equal(engine.Rng.NextInt(0, 1000000), loaded.Rng.NextInt(0, 1000000));
    }

    [Fact]
    public void DecodeWarnsAboutWhatItCannotRead()
    {
        // Truncated JSON yields an empty state and a single warning instead of an exception.
        GameState broken = SaveCodec.Decode("{\"schema\":1,", out List<string> warnings);
        Assert.Empty(broken.Records);
        Assert.StartsWith("Save file is not valid JSON: ", Assert.Single(warnings));

        // Schema 3 draws the newer-version warning, yet the rest is still read. The id-less record
        // and the pact holding a number and an empty id are each dropped with a warning. Rank 9 is
        // held to 5, severity 150 to 100, and the zero-severity grudge is dropped, all without
        // warnings, since only three come back.
        GameState newer = SaveCodec.Decode("{\"schema\":3,\"lastDay\":7,\"records\":[{\"name\":\"No id\"},{\"id\":\"a\",\"rank\":9,\"grudges\":[{\"kind\":3,\"severity\":150},{\"severity\":0}]}],\"pacts\":[{\"id\":\"p\",\"members\":[\"a\",5,\"\"]}]}", out warnings);
        Assert.Equal(3, warnings.Count);
        Assert.Contains("newer", warnings[0]);
        Assert.Equal("Dropped a customer record without an id.", warnings[1]);
        Assert.Equal("Dropped an incomplete blood pact.", warnings[2]);
        Assert.Equal(7, newer.LastDay);
        CustomerRecord record = Assert.Single(newer.Records);
        Assert.Equal(5, record.Rank);
        // The record carries no status in the JSON, yet it decodes as Active.
        Assert.Equal(OppStatus.Active, record.Status);
        Assert.Equal(100f, Assert.Single(record.Grudges).Severity);

        // An object with no schema field is still imported, with one warning. An empty string
        // gives an empty state and no warning at all.
        SaveCodec.Decode("{}", out warnings);
        Assert.Equal("Save file has no schema number; importing what is readable.", Assert.Single(warnings));
        Assert.Empty(SaveCodec.Decode("", out warnings).Records);
        Assert.Empty(warnings);
    }

    [Fact]
    public void ImportRepairsALoadedState()
    {
        // The state is built by hand with several faults: a rank-2 record with no grudges, a
        // duplicate id whose later copy is the fuller one, an empty id, an encounter for a missing
        // record, and a pact naming a missing member.
        var state = new GameState { LastDay = 9 };
        state.Records.Add(new CustomerRecord { Profile = new CustomerProfile { Id = "a", Name = "A" }, Rank = 2, Status = OppStatus.Active });
        state.Records.Add(new CustomerRecord { Profile = new CustomerProfile { Id = "b", Name = "B old" } });
        state.Records.Add(new CustomerRecord { Profile = new CustomerProfile { Id = "b", Name = "B" }, Rank = 4, Status = OppStatus.Active, Epithet = "The Mark", PactId = "p" });
        state.Records.Add(new CustomerRecord { Profile = new CustomerProfile { Id = "" } });
        state.Encounters.Add(new Encounter { Id = "e", RecordId = "gone" });
        state.Pacts.Add(new Pact { Id = "p", Members = { "b", "gone" } });
        var warnings = new List<string>();

        OppsEngine engine = OppsEngine.Import(state, new BalanceConfig(), "2.0", warnings);

        // The empty-id record is gone, and the two b entries collapse into one that keeps the
        // later "B".
        Assert.Equal(new[] { "a", "b" }, engine.State.Records.Select(r => r.Id));
        // Record a has a rank with no grudge behind it, so it is put back to rank 0 and Watching.
        Assert.Equal(0, engine.State.Find("a").Rank);
        Assert.Equal(OppStatus.Watching, engine.State.Find("a").Status);
        Assert.Equal("B", engine.State.Find("b").Name);
        // Record b, at rank 4, gains an Iron Jaw scar on import. Its pact link is cleared because
        // the pact names a member that does not exist.
        Assert.True(engine.State.Find("b").HasScar(ScarKind.IronJaw));
        Assert.Equal("", engine.State.Find("b").PactId);
        Assert.Empty(engine.State.Pacts);
        // The orphaned encounter is marked resolved rather than removed, so it stays at index 0.
        Assert.True(engine.State.Encounters[0].Resolved);
        Assert.Equal("2.0", engine.State.ModVersion);
        // The repairs raise four warnings, and the engine is flagged Dirty.
        Assert.Equal(4, warnings.Count);
        Assert.True(engine.Dirty);
    }

    // ----- O5 Weapons -----

    [Fact]
    public void WeaponFollowsRankAndIgnoresListOrder()
    {
        // The list mixes a melee bat, an entry with an empty id, a null, and eight ranged guns
        // with power 0 to 7. The empty and null entries are never chosen.
        var options = new List<WeaponChoice> { new WeaponChoice { Ranged = false, Power = 1f, Id = "bat" }, new WeaponChoice { Id = "" }, null };
        for (int i = 0; i < 8; i++) options.Add(new WeaponChoice { Ranged = true, Power = i, Id = "gun" + i });

        Assert.Equal("bat", WeaponPicker.Choose(options, "ray", 1).Id);
        WeaponChoice top = WeaponPicker.Choose(options, "ray", 5);
        Assert.True(top.Ranged && top.Power >= 3f);
        WeaponChoice mid = WeaponPicker.Choose(options, "ray", 3);
        Assert.InRange(mid.Power, 2f, 5f);
        // After the list is reversed, rank III still returns the very same instance, so the pick
        // depends on the options themselves and not on their order.
        options.Reverse();
        Assert.Same(mid, WeaponPicker.Choose(options, "ray", 3));
        Assert.Equal("gun0", WeaponPicker.Choose(options.Where(o => o != null && o.Id == "gun0").ToList(), "ray", 1).Id);
        // A lone option with no id, or no list at all, gives null.
        Assert.Null(WeaponPicker.Choose(new List<WeaponChoice> { new WeaponChoice() }, "ray", 1));
        Assert.Null(WeaponPicker.Choose(null, "ray", 1));
    }

    [Fact]
    public void OnlyOppsInPlayCarryAWeapon()
    {
        OppsEngine engine = NewEngine();
        engine.ObserveCustomer(Customer("kim"), 1);
        CustomerRecord ray = StiffedOpp(engine, "ray", 1);

        // Only an opp can be armed: the watcher kim and an empty weapon id are refused. Giving ray
        // the weapon he already carries returns false.
        Assert.False(engine.AssignWeapon("kim", "gun1", "Revolver", 2));
        Assert.False(engine.AssignWeapon("ray", "", "Revolver", 2));
        Assert.True(engine.AssignWeapon("ray", "gun1", "Revolver", 2));
        Assert.False(engine.AssignWeapon("ray", "gun1", "Revolver", 2));
        // After arming, ray's WeaponRank reads 1 and his newest memory names the weapon.
        Assert.Equal(1, ray.WeaponRank);
        Assert.Equal("Started carrying a Revolver.", ray.Memory.Last().Text);
        // Clearing works once; a second clear finds nothing and returns false, leaving WeaponName
        // empty.
        Assert.True(engine.ClearWeapon("ray"));
        Assert.False(engine.ClearWeapon("ray"));
        Assert.Equal("", ray.WeaponName);
    }

    // ----- O14 Text -----

    [Fact]
    public void TextBuildersSpeakForTheRecord()
    {
        // A rank IV record with the epithet "Light Bag" and one Shortchanged grudge noted "20%
        // short" feeds every builder below. The seeded generator makes the chosen lines
        // repeatable.
        var record = new CustomerRecord { Profile = Customer("ray"), Rank = 4, Epithet = "Light Bag" };
        record.Grudges.Add(new Grudge { Kind = GrudgeKind.Shortchanged, Severity = 20f, Note = "20% short" });
        var rng = new DeterministicRng(7);

        // Money rounds halves to the even dollar: 12.5 gives $12 and 13.5 gives $14.
        Assert.Equal("$12", Text.Money(12.5f));
        Assert.Equal("$14", Text.Money(13.5f));
        // All four names passed in are already taken, so under seed 7 the builder returns another
        // one, "Half Measure".
        string epithet = Text.Epithet(record, rng, new List<string> { "Short Weight", "The Counter", "Light Bag", "The Tally" });
        Assert.Equal("Half Measure", epithet);
        // The birth line quotes the epithet and ends with the vendetta's blurb; a pact birth names
        // the partner instead.
        Assert.Equal("Cust ray has stopped being reasonable. They are calling you \"Light Bag\" now — " + Archetypes.VendettaBlurb(record.Vendetta) + ".", Text.Birth(EngineEventKind.OppBorn, record, ""));
        Assert.Equal("Cust ray and Kim have merged their grudges into one bill.", Text.Birth(EngineEventKind.PactFormed, record, "Kim"));
        Assert.Equal("Rank IV — " + Archetypes.RankTitle(4), Text.RankLine(record));
        Assert.Equal("Cust ray \"Light Bag\" wants a word", Text.EncounterTitle(EncounterKind.Demand, record));
        // The demand body carries the amount and due day ($230 by Day 12) and the reason drawn
        // from the Shortchanged grudge's note.
        string body = Text.EncounterBody(EncounterKind.Demand, record, 230f, 12, "", rng);
        Assert.Contains("$230 by Day 12", body);
        Assert.Contains("I paid for a full bag and it was 20% short.", body);
        Assert.Equal("I paid for a full bag and it was 20% short.", Text.DemandReason(record));
        Assert.Contains(Text.VisitOpening(record, rng), new[] { "I counted it when I got home. You owe me.", "You shorted me a whole bag and kept the difference." });
        Assert.Contains("$230", Text.VisitDemand(record, 230f, rng));
        Assert.Equal("Smart. Don't make me come back.", Text.VisitFarewell(record, ResolutionKind.PayTribute, rng));
        // Threat odds show as whole percent, so 0.35 becomes "Roughly 35%" as Mechanics.Percent
        // gives. A pact price is labelled as such in the payment hint.
        Assert.Equal("Roughly 35% odds. Fail and everyone hears about it.", Text.OptionHint(ResolutionKind.Threaten, record, 0f, 0.35f, false));
        Assert.Equal("Pays $300 (blood-pact price). Buys quiet, and proves you can be bought.", Text.OptionHint(ResolutionKind.PayTribute, record, 300f, 0f, true));
        // The Turn resolution is titled "Truce", not "Turn".
        Assert.Equal("Ignored", Text.ResolutionTitle(ResolutionKind.Ignore));
        Assert.Equal("Truce", Text.ResolutionTitle(ResolutionKind.Turn));
        Assert.Contains("Cust ray", Text.PayNarrative(record, 230f, rng));
        Assert.Contains("Cust ray", Text.ThreatenNarrative(record, true, rng));
        Assert.Contains("$40", Text.RobberyNarrative(null, 40f, rng));
        // With no record, the officer is named generically and the amount leads the line.
        Assert.StartsWith("\"$500, and this never happened,\" The officer says", Text.BribePaid(null, 500f));
        Assert.Contains("$75", Text.GiftNarrative(record, 75f, true));
        // Grudge memories start with the day and close with the detail passed in.
        Assert.Equal("Day 4 — the bag was light and you both knew it (2g).", Text.GrudgeMemory(GrudgeKind.Shortchanged, 4, "2g"));
        Assert.Equal("Day 4 — you took $40 at gunpoint. I remember the gun.", Text.GrudgeMemory(GrudgeKind.Robbed, 4, "$40"));
        Assert.Equal("Missing Ear", Text.ScarName(ScarKind.MissingEar));
        // ScarBlurb returns the same line as Mechanics.ScarEffect.
        Assert.Equal(Mechanics.ScarEffect(ScarKind.IronJaw), Text.ScarBlurb(ScarKind.IronJaw));
        Assert.Equal("being robbed at gunpoint", Text.GrudgeName(GrudgeKind.Robbed));
    }

    [Fact]
    public void TextDrawsOnceWhereItChooses()
    {
        // This record awaits its return encounter after one death, so the builders pick their
        // grave lines.
        var record = new CustomerRecord { Profile = Customer("ray"), AwaitingReturnEncounter = true, TimesKilled = 1 };
        var rng = new DeterministicRng(11);
        var twin = new DeterministicRng(11);

        // RefuseNarrative and EncounterTitle consume no random draws, as the unchanged generator
        // state proves.
        Assert.Contains("The grave", Text.RefuseNarrative(record, true, rng) + Text.EncounterTitle(EncounterKind.ReturnFromDeath, record));
        Assert.Equal(twin.State, rng.State);
        // Together these three calls advance the generator exactly as one draw over two choices
        // and one over five. A builder therefore draws only where it chooses among lines.
        Text.VisitOpening(record, rng);
        Text.Epithet(record, rng, null);
        Text.EncounterBody(EncounterKind.Shakedown, record, 100f, 3, "", rng);
        twin.NextInt(0, 2);
        twin.NextInt(0, 5);
        Assert.Equal(twin.State, rng.State);
        Assert.Contains(Text.VisitDemand(record, 90f, rng), new[] { "$90. For the grave, the comeback and the inconvenience.", "Dying isn't free. $90 covers the funeral you owe me for." });
        // With all five of this record's names taken, the builder falls back to a name ending " of
        // Cust" and adds it to the used list.
        var used = new List<string> { "The Quiet Client", "Left Behind", "The Forgotten", "Empty Chair", "Old Number" };
        string fallback = Text.Epithet(record, rng, used);
        Assert.EndsWith(" of Cust", fallback);
        Assert.Contains(fallback, used);
    }

    // ----- O2 Customers and relationship drops -----

    [Fact]
    public void RelationshipDropsGrowIntoAnOpp()
    {
        OppsEngine engine = NewEngine();
        // The first observation only records the baseline relationship: no grudge and no watcher
        // yet.
        engine.ObserveCustomer(Customer("ray"), 1);
        CustomerRecord ray = engine.State.Find("ray");
        Assert.Empty(engine.Watching());

        // A drop from 0.6 to 0.5 four days later is charged as Neglected at severity 22 and puts
        // ray on the watch list.
        engine.ObserveCustomer(Customer("ray", 0.5f), 5);
        Assert.Equal(22f, GrudgeOf(ray, GrudgeKind.Neglected).Severity, 3);
        Assert.Same(ray, Assert.Single(engine.Watching()));
        // A drop from 0.5 to 0.3 right after a deal is charged as Gouged at 25 instead. The deal
        // itself raises only a GoodDeal event.
        engine.ObserveDeal(new DealObservation { CustomerId = "ray" }, 6);
        engine.ObserveCustomer(Customer("ray", 0.3f), 7);
        Assert.Equal(25f, GrudgeOf(ray, GrudgeKind.Gouged).Severity);
        Assert.Equal(new[] { EngineEventKind.GoodDeal }, Kinds(engine));

        // The fall to 0.1 tips ray into an opp: rank I, Active, with an epithet, an Undercut
        // vendetta and one OppBorn event whose text quotes the epithet. He moves from Watching to
        // Opps.
        engine.ObserveCustomer(Customer("ray", 0.1f), 8);
        Assert.Equal(1, ray.Rank);
        Assert.Equal(OppStatus.Active, ray.Status);
        Assert.NotEqual("", ray.Epithet);
        Assert.Equal(VendettaKind.Undercut, ray.Vendetta);
        EngineEvent born = Assert.Single(engine.DrainEvents());
        Assert.Equal(EngineEventKind.OppBorn, born.Kind);
        Assert.Contains("\"" + ray.Epithet + "\"", born.Text);
        Assert.Same(ray, Assert.Single(engine.Opps()));
        Assert.Empty(engine.Watching());
    }

    [Fact]
    public void OnlyUnexplainedDropsAreCharged()
    {
        OppsEngine engine = NewEngine();
        engine.ObserveCustomer(Customer("ray"), 1);
        CustomerRecord ray = engine.State.Find("ray");
        // A drop of 0.01 is too small to charge, and the drop passed with true is treated as
        // explained, so neither leaves a grudge.
        engine.ObserveCustomer(Customer("ray", 0.59f), 2);
        engine.ObserveCustomer(Customer("ray", 0.4f), 3, true);
        Assert.Empty(ray.Grudges);
        // Two unexplained drops on the same day add to one Neglected grudge rather than making
        // two. The profile still takes the latest value, 0.2.
        engine.ObserveCustomer(Customer("ray", 0.3f), 4);
        engine.ObserveCustomer(Customer("ray", 0.2f), 4);
        Assert.Equal(1, GrudgeOf(ray, GrudgeKind.Neglected).Count);
        Assert.Equal(0.2f, ray.Profile.Relationship);

        // A police profile is typed Badge, given a default name, and has its relationship held to
        // 1. A profile with no id is not recorded.
        engine.ObserveCustomer(new CustomerProfile { Id = "cop", IsPolice = true, Relationship = 7f }, 4);
        Assert.Equal(Archetype.Badge, engine.State.Find("cop").Archetype);
        Assert.Equal("Unnamed customer", engine.State.Find("cop").Name);
        Assert.Equal(1f, engine.State.Find("cop").Profile.Relationship);
        engine.ObserveCustomer(new CustomerProfile { Name = "No id" }, 4);
        Assert.Equal(2, engine.State.Records.Count);
    }

    // ----- O3 Deals -----

    [Fact]
    public void DealsChargeEachKindOfWrong()
    {
        OppsEngine engine = NewEngine();
        foreach (string id in new[] { "short", "cut", "gouge", "stiff", "both" }) engine.ObserveCustomer(Customer(id), 1);
        // Each customer suffers one kind of wrong: 80% of the quantity, quality 1 where 3 was
        // required, a 0.1 relationship drop, and a cancellation.
        engine.ObserveDeal(new DealObservation { CustomerId = "short", QuantityMatch = 0.8f }, 2);
        engine.ObserveDeal(new DealObservation { CustomerId = "cut", RequiredQuality = 3, LowestQuality = 1, Drug = "Cocaine" }, 2);
        engine.ObserveDeal(new DealObservation { CustomerId = "gouge", RelationshipDrop = 0.1f }, 2);
        engine.ObserveDeal(new DealObservation { CustomerId = "stiff", Cancelled = true, QuantityMatch = 0.1f }, 2);
        engine.ObserveDeal(new DealObservation { CustomerId = "both", QuantityMatch = 0.5f, LowestQuality = 1, RelationshipDrop = 0.5f }, 2);

        Grudge shortGrudge = Assert.Single(engine.State.Find("short").Grudges);
        Assert.Equal(GrudgeKind.Shortchanged, shortGrudge.Kind);
        // The shortfall grudge notes "20% short", from 1 − 0.8, and weighs 14.4.
        Assert.Equal(14.4f, shortGrudge.Severity, 3);
        Assert.Equal("20% short", shortGrudge.Note);
        Grudge cut = Assert.Single(engine.State.Find("cut").Grudges);
        Assert.Equal(GrudgeKind.CutProduct, cut.Kind);
        Assert.Equal(33f, cut.Severity, 3);
        // The cut-product note shortens "Cocaine" to "coke".
        Assert.Equal("coke", cut.Note);
        Assert.Equal(25f, GrudgeOf(engine.State.Find("gouge"), GrudgeKind.Gouged).Severity);
        // A cancellation is charged only as Stiffed at 29, even though its quantity match was 0.1.
        Grudge stiff = Assert.Single(engine.State.Find("stiff").Grudges);
        Assert.Equal(GrudgeKind.Stiffed, stiff.Kind);
        Assert.Equal(29f, stiff.Severity, 3);
        // A short, low-quality deal with a relationship drop gives Shortchanged and then
        // CutProduct, but no Gouged grudge.
        Assert.Equal(new[] { GrudgeKind.Shortchanged, GrudgeKind.CutProduct }, engine.State.Find("both").Grudges.Select(g => g.Kind));
        // All five deals count as seen.
        Assert.Equal(5, engine.State.Stats.DealsSeen);
    }

    [Fact]
    public void CleanDealsRelieveAndAreNoticed()
    {
        OppsEngine engine = NewEngine();
        engine.ObserveCustomer(Customer("ray"), 1);
        CustomerRecord ray = engine.State.Find("ray");
        // The 80% deal leaves the Shortchanged grudge of 14.4 seen in DealsChargeEachKindOfWrong.
        engine.ObserveDeal(new DealObservation { CustomerId = "ray", QuantityMatch = 0.8f }, 2);
        engine.DrainEvents();

        // One clean deal takes 10 off (14.4 to 4.4) and sets Hinted; the next clean deal clears
        // both the grudge and the flag.
        engine.ObserveDeal(new DealObservation { CustomerId = "ray" }, 3);
        Assert.Equal(4.4f, ray.GrudgeScore(engine.Balance), 3);
        Assert.True(ray.Hinted);
        engine.ObserveDeal(new DealObservation { CustomerId = "ray" }, 4);
        Assert.Empty(ray.Grudges);
        Assert.False(ray.Hinted);
        engine.ObserveDeal(new DealObservation { CustomerId = "ray" }, 5);
        // The three clean deals raise three events. The first two are toasts, and the last, with
        // nothing left to relieve, is not. The day of the last clean deal is kept.
        Assert.Equal(new[] { true, true, false }, engine.DrainEvents().Select(e => e.Toast));
        Assert.Equal(5, ray.LastCleanDealDay);
    }

    [Fact]
    public void DealsOutsideThePlayersHandsChangeNothing()
    {
        OppsEngine engine = NewEngine();
        engine.ObserveCustomer(Customer("ray"), 1);
        // A handover not made by the player, a customer never seen, and a null observation change
        // no grudge and count no deal. Together they raise only one warning, which is not a toast.
        engine.ObserveDeal(new DealObservation { CustomerId = "ray", Cancelled = true, HandoverByPlayer = false }, 2);
        engine.ObserveDeal(new DealObservation { CustomerId = "nobody", Cancelled = true }, 2);
        engine.ObserveDeal(null, 2);

        Assert.Empty(engine.State.Find("ray").Grudges);
        Assert.Equal(0, engine.State.Stats.DealsSeen);
        EngineEvent warning = Assert.Single(engine.DrainEvents());
        Assert.Equal(EngineEventKind.Warning, warning.Kind);
        Assert.False(warning.Toast);
    }

    // ----- O4 Robbery -----

    [Fact]
    public void RobberyTakesCashAndLeavesAGrudge()
    {
        OppsEngine engine = NewEngine();
        engine.ObserveCustomer(Customer("ray"), 1);
        CustomerRecord ray = engine.State.Find("ray");

        // $500 taken from $300 on hand is held to $300, all of it. The share is 1, and severity 40
        // matches RobberySeverity's own example (15 + 1 × 25).
        ResolutionResult robbed = engine.ObserveRobbery(new RobberyObservation { Day = 2, CustomerId = "ray", AmountTaken = 500f, CashOnHand = 300f });
        Assert.True(robbed.Accepted);
        Assert.Equal(300f, robbed.Effects.Single(e => e.Kind == EffectKind.Cash).Amount);
        // The relationship cost is 0.25, so ray goes from 0.6 to 0.35.
        Assert.Equal(-0.25f, robbed.Effects.Single(e => e.Kind == EffectKind.Relationship).Amount);
        Grudge grudge = GrudgeOf(ray, GrudgeKind.Robbed);
        Assert.Equal(40f, grudge.Severity, 3);
        Assert.Equal("$300 — all of it", grudge.Note);
        Assert.Equal(0.35f, ray.Profile.Relationship, 4);
        Assert.Equal("Robbed Cust ray at gunpoint for $300.", robbed.LogLine);
        Assert.Contains(EngineEventKind.Robbery, Kinds(engine));

        engine.ObserveRobbery(new RobberyObservation { Day = 3, CustomerId = "ray", AmountTaken = 100f, CashOnHand = 400f });
        Assert.Equal(1, ray.Rank);
        Assert.Equal(0, ray.Robberies);
        engine.ObserveRobbery(new RobberyObservation { Day = 4, CustomerId = "ray", AmountTaken = 10f, CashOnHand = 400f });
        engine.ObserveRobbery(new RobberyObservation { Day = 5, CustomerId = "ray", AmountTaken = 10f, CashOnHand = 400f });
        Assert.Equal(2, ray.Rank);
        Assert.Equal(4, engine.State.Stats.Robberies);
    }

    [Fact]
    public void RobberyLimitsAndStrangers()
    {
        OppsEngine engine = NewEngine();
        engine.ObserveCustomer(Customer("ray"), 1);
        engine.ObserveRobbery(new RobberyObservation { Day = 2, CustomerId = "ray", AmountTaken = 50f, CashOnHand = 300f });

        // A second robbery of ray on the same day is refused unless OncePerDay is false. No cash
        // on hand, or a trivial amount, is also refused.
        ResolutionResult again = engine.ObserveRobbery(new RobberyObservation { Day = 2, CustomerId = "ray", AmountTaken = 50f, CashOnHand = 300f });
        Assert.False(again.Accepted);
        Assert.Equal("Cust ray has already been robbed today.", again.Narrative);
        Assert.True(engine.ObserveRobbery(new RobberyObservation { Day = 2, CustomerId = "ray", AmountTaken = 50f, CashOnHand = 300f, OncePerDay = false }).Accepted);
        Assert.False(engine.ObserveRobbery(new RobberyObservation { Day = 3, CustomerId = "ray", AmountTaken = 50f, CashOnHand = 0f }).Accepted);
        Assert.False(engine.ObserveRobbery(new RobberyObservation { Day = 3, CustomerId = "ray", AmountTaken = 0.001f, CashOnHand = 300f }).Accepted);

        // A stranger can be robbed without a record being made. After three accepted robberies the
        // notoriety offset stands at 18.
        ResolutionResult stranger = engine.ObserveRobbery(new RobberyObservation { Day = 2, CustomerId = "who", AmountTaken = 20f, CashOnHand = 20f });
        Assert.True(stranger.Accepted);
        Assert.Equal("Robbed a stranger at gunpoint for $20.", stranger.LogLine);
        Assert.Null(engine.State.Find("who"));
        Assert.Equal(3, engine.State.Stats.Robberies);
        Assert.Equal(18f, engine.State.NotorietyOffset);
    }

    // ----- O6 Death and return -----

    [Fact]
    public void DeadOppsComeBackOnTheirDay()
    {
        OppsEngine engine = NewEngine();
        CustomerRecord ray = StiffedOpp(engine, "ray", 1);
        engine.ObserveDeath("ray", 2, 3);
        engine.ObserveDeath("ray", 2, 3);

        Assert.Equal(OppStatus.Dead, ray.Status);
        Assert.Equal(2, ray.Rank);
        Assert.Equal(1, ray.TimesKilled);
        Assert.True(ray.HasScar(ScarKind.Scarred));
        Assert.Equal("Dead — returns Day 5", engine.StatusLabel(ray));
        // No encounter opens before the return day. The drain clears earlier events so that only
        // the return's events are checked.
        engine.TickDay(3, Cash);
        engine.TickDay(4, Cash);
        Assert.Null(engine.PendingEncounter);
        engine.DrainEvents();

        // On day 5 ray is Active again with Returns at 1. A ReturnFromDeath encounter is pending,
        // raised after the Returned event.
        engine.TickDay(5, Cash);
        Assert.Equal(OppStatus.Active, ray.Status);
        Assert.Equal(1, ray.Returns);
        Assert.Equal(new[] { EngineEventKind.Returned, EngineEventKind.EncounterReady }, Kinds(engine));
        Assert.Equal(EncounterKind.ReturnFromDeath, engine.PendingEncounter.Kind);
        Assert.False(ray.AwaitingReturnEncounter);
    }

    [Fact]
    public void KillingAWatcherMakesAnOpp()
    {
        OppsEngine engine = NewEngine();
        // Killing a watcher makes him an opp straight at rank II, with a Deathmarked scar and an
        // Obsession vendetta. The 99-day delay comes back as return day 32.
        engine.ObserveCustomer(Customer("kim"), 1);
        engine.ObserveDeath("kim", 2, 99);
        CustomerRecord kim = engine.State.Find("kim");

        Assert.Equal(2, kim.Rank);
        Assert.True(kim.HasScar(ScarKind.Deathmarked));
        Assert.Equal(VendettaKind.Obsession, kim.Vendetta);
        Assert.NotEqual("", kim.Epithet);
        Assert.Equal(32, kim.ReturnDay);
        Assert.Contains(EngineEventKind.OppBorn, Kinds(engine));
        // A death for an unknown id is not counted as a kill.
        engine.ObserveDeath("nobody", 2, 3);
        Assert.Equal(1, engine.State.Stats.Kills);
    }

    // ----- O7 Police -----

    [Fact]
    public void OfficersAreBribedOrDefied()
    {
        OppsEngine engine = NewEngine();
        // Two assaults give rank I. The second observation has no name, so the first one's
        // "Officer Dunn" stays.
        engine.ObserveOfficer(new OfficerObservation { Kind = OfficerIncident.Assaulted, OfficerId = "cop", Name = "Officer Dunn", Day = 1 });
        CustomerRecord cop = engine.ObserveOfficer(new OfficerObservation { Kind = OfficerIncident.Assaulted, OfficerId = "cop", Day = 2 });
        Assert.True(cop.IsPolice);
        Assert.Equal(Archetype.Badge, cop.Archetype);
        Assert.Equal("Officer Dunn", cop.Name);
        Assert.Equal(1, cop.Rank);
        // The officer's visit opens on day 4, not day 3, and only through NextPoliceVisit;
        // NextVisit does not offer him.
        Assert.Null(engine.NextPoliceVisit(3));
        Assert.Same(cop, engine.NextPoliceVisit(4));
        Assert.Null(engine.NextVisit(4));

        float bribe = engine.BribeFor(cop);
        Assert.Equal(Guard.RoundMoney(450f + engine.Notoriety * 5f), bribe);
        Assert.Equal(bribe, engine.TributeFor(cop));
        // One dollar short is refused with no effects, and an unknown officer is refused too.
        ResolutionResult short_ = engine.PayBribe("cop", bribe, 4, bribe - 1f);
        Assert.False(short_.Accepted);
        Assert.Empty(short_.Effects);
        Assert.False(engine.PayBribe("nobody", bribe, 4, Cash).Accepted);

        // Paying takes the bribe as negative cash, pacifies the officer with his next move on day
        // 8, and counts one bribe. No police visit is offered on day 8.
        ResolutionResult paid = engine.PayBribe("cop", bribe, 4, Cash);
        Assert.Equal(-bribe, paid.Effects.Single(e => e.Kind == EffectKind.Cash).Amount);
        Assert.Equal(OppStatus.Pacified, cop.Status);
        Assert.Equal(8, cop.NextMoveDay);
        Assert.Equal(1, engine.State.Stats.BribesPaid);
        Assert.Null(engine.NextPoliceVisit(8));

        // A refusal makes the officer Active again. The second refusal lifts him to rank II and
        // resets Defiance to 0, and his visit is due again on day 7.
        engine.RefuseBribe("cop", 5);
        Assert.Equal(OppStatus.Active, cop.Status);
        Assert.Equal(1, cop.Rank);
        engine.RefuseBribe("cop", 6);
        Assert.Equal(2, cop.Rank);
        Assert.Equal(0, cop.Defiance);
        Assert.Same(cop, engine.NextPoliceVisit(7));
    }

    [Fact]
    public void OfficerIncidentsEachLeaveTheirGrudge()
    {
        OppsEngine engine = NewEngine();
        // Killing a known customer recorded as an officer makes him police, counts the death, and
        // gives rank I.
        engine.ObserveCustomer(Customer("dunn"), 1);
        CustomerRecord killed = engine.ObserveOfficer(new OfficerObservation { Kind = OfficerIncident.Killed, OfficerId = "dunn", Day = 1 });
        // A bribe taken on day −3 is recorded at day 0 under a default name, with a Bribed grudge
        // of 8, $200 paid, and no defiance.
        CustomerRecord taken = engine.ObserveOfficer(new OfficerObservation { Kind = OfficerIncident.BribeTaken, OfficerId = "lowe", Day = -3, Amount = 200f });
        // A refused bribe gives a DefiedOfficer grudge of 20 and one point of Defiance.
        CustomerRecord refused = engine.ObserveOfficer(new OfficerObservation { Kind = OfficerIncident.BribeRefused, OfficerId = "park", Day = 1 });

        Assert.True(killed.IsPolice);
        Assert.Equal(1, killed.TimesKilled);
        Assert.Equal(1, killed.Rank);
        Assert.Equal("An officer", taken.Name);
        Assert.Equal(0, taken.CreatedDay);
        Assert.Equal(8f, GrudgeOf(taken, GrudgeKind.Bribed).Severity);
        Assert.Equal(200f, taken.TotalPaid);
        Assert.Equal(0, taken.Defiance);
        Assert.Equal(20f, GrudgeOf(refused, GrudgeKind.DefiedOfficer).Severity);
        Assert.Equal(1, refused.Defiance);
        // An observation with no officer id returns null.
        Assert.Null(engine.ObserveOfficer(new OfficerObservation()));
    }

    // ----- O8 The day tick -----

    [Fact]
    public void UnansweredDemandExpiresAsIgnored()
    {
        (OppsEngine engine, CustomerRecord ray, Encounter demand) = DemandOnDay3();
        // The demand's options are, in order: pay the tribute, refuse, threaten, offer a truce,
        // and ignore.
        Assert.Equal(EncounterKind.Demand, demand.Kind);
        Assert.Equal("ray", demand.RecordId);
        Assert.Equal(new[] { "Pay $" + engine.TributeFor(ray), "Refuse", "Threaten", "Offer a truce", "Let it rot" }, demand.Options.Select(o => o.Label));
        Assert.Contains(EngineEventKind.EncounterReady, Kinds(engine));
        // Days 4 and 5 pass with the demand unanswered and nothing resolved automatically.
        engine.TickDay(4, Cash);
        engine.TickDay(5, Cash);
        Assert.Empty(engine.DrainAutoResults());

        // On day 6 the demand resolves itself as Ignore, with a Humiliated grudge of 12.96. The
        // result is handed out only once, and its Resolved event drains with the rest.
        engine.TickDay(6, Cash);
        ResolutionResult auto = Assert.Single(engine.DrainAutoResults());
        Assert.Equal("Ignored", auto.Title);
        Assert.True(demand.Resolved);
        Assert.Equal(ResolutionKind.Ignore, demand.Chosen);
        Assert.Equal(12.96f, GrudgeOf(ray, GrudgeKind.Humiliated).Severity, 3);
        Assert.Empty(engine.DrainAutoResults());
        Assert.Contains(EngineEventKind.Resolved, Kinds(engine));
        Assert.Empty(engine.DrainEvents());
    }

    [Fact]
    public void TicksDecayGrudgesAndRunTimers()
    {
        (OppsEngine engine, CustomerRecord ray, _) = DemandOnDay3();
        // Ticking day 3 again, or going back to day 2, changes nothing.
        float score = ray.GrudgeScore(engine.Balance);
        engine.TickDay(3, Cash);
        engine.TickDay(2, Cash);
        Assert.Equal(score, ray.GrudgeScore(engine.Balance));
        // Paying on day 3 pacifies ray until day 6.
        engine.Resolve(ResolutionKind.PayTribute, 3, Cash);
        Assert.Equal("Pacified until Day 6", engine.StatusLabel(ray));

        // Day 4's score is 35 lower from the payment and 1.2 lower from that day's decay, which is
        // the GrudgeDecayFor figure for an opp like this.
        engine.TickDay(4, Cash);
        Assert.Equal(score - 35f - 1.2f, ray.GrudgeScore(engine.Balance), 3);
        // Ray stays Pacified through day 6 and becomes Active on day 7, which raises a Warning
        // first.
        engine.TickDay(6, Cash);
        Assert.Equal(OppStatus.Pacified, ray.Status);
        engine.DrainEvents();
        engine.TickDay(7, Cash);
        Assert.Equal(OppStatus.Active, ray.Status);
        Assert.Equal(EngineEventKind.Warning, engine.DrainEvents()[0].Kind);

        // By day 39 decay has cleared every grudge, and the opp is labelled Dormant.
        for (int day = 8; day < 40; day++) engine.TickDay(day, Cash, false);
        Assert.Empty(ray.Grudges);
        Assert.Equal("Dormant", engine.StatusLabel(ray));

        // Grudges cleared by clean deals, not by decay, leave the opp dormant too, even one whose
        // Burn Mark stops decay.
        CustomerRecord kim = StiffedOpp(engine, "kim", 40);
        kim.Scars.Add(new Scar { Kind = ScarKind.BurnMark });
        while (kim.Grudges.Count > 0) engine.ObserveDeal(new DealObservation { CustomerId = "kim" }, 40);
        // One tick after the last grudge is gone is enough for the Dormant label.
        engine.TickDay(41, Cash, false);
        Assert.Equal("Dormant", engine.StatusLabel(kim));
    }

    [Fact]
    public void TwoOppsJoinInABloodPact()
    {
        OppsEngine engine = NewEngine();
        Pact pact = PactOfTwo(engine);
        CustomerRecord ray = engine.State.Find("ray");
        CustomerRecord kim = engine.State.Find("kim");
        // Members are sorted before comparing, so the order in which the pact lists them does not
        // matter. Both records carry the pact's id.
        Assert.Equal(new[] { "kim", "ray" }, pact.Members.OrderBy(m => m));
        Assert.Equal(pact.Id, ray.PactId);
        Assert.Equal(pact.Id, kim.PactId);
        Assert.Contains(EngineEventKind.PactFormed, Kinds(engine));
        // The pact factor uses Mechanics.Multiplier formatting, ×1.5.
        Assert.Contains("blood pact ×1.5", engine.TributeFactors(ray));

        // On day 4 the pact's encounter is pending. Refusing it reaches both members, each taking
        // a "refused" effect and a Humiliated grudge.
        engine.TickDay(4, Cash);
        Assert.Equal(EncounterKind.BloodPact, engine.PendingEncounter.Kind);
        ResolutionResult refused = engine.Resolve(ResolutionKind.Refuse, 4, Cash);
        Assert.Equal(2, refused.Effects.Count(e => e.Text == "refused"));
        Assert.NotNull(GrudgeOf(ray, GrudgeKind.Humiliated));
        Assert.NotNull(GrudgeOf(kim, GrudgeKind.Humiliated));
        Assert.Equal(1, engine.State.Stats.PactsFormed);
    }

    // ----- O9 Visits on demand -----

    [Fact]
    public void VisitsOpenOnlyWhenDue()
    {
        // fond is stiffed like ray but at relationship 0.9, and kim is only a watcher.
        OppsEngine engine = NewEngine();
        CustomerRecord ray = StiffedOpp(engine, "ray", 1);
        StiffedOpp(engine, "fond", 1, 0.9f);
        engine.ObserveCustomer(Customer("kim"), 1);
        engine.TickDay(3, Cash, false);
        Assert.Null(engine.PendingEncounter);
        // Ray's visit is due from day 3 and not before. fond gets no encounter, and starting ray's
        // visit early is refused.
        Assert.Null(engine.NextVisit(2));
        Assert.Same(ray, engine.NextVisit(3));
        Assert.Null(engine.BeginEncounter("fond", 3, Cash));
        Assert.Null(engine.BeginEncounter("ray", 2, Cash));

        // Postponing by two days from day 3 moves ray's visit past day 4 to day 5. A watcher
        // cannot be postponed.
        Assert.True(engine.PostponeVisit("ray", 3, 2));
        Assert.False(engine.PostponeVisit("kim", 3, 2));
        Assert.Null(engine.NextVisit(4));
        // Starting the visit makes it the pending encounter, with its first option enabled at
        // $5000 cash. Once it has started, no further visit is offered or started that day.
        Encounter visit = engine.BeginEncounter("ray", 5, Cash);
        Assert.Same(visit, engine.PendingEncounter);
        Assert.True(visit.Options[0].Enabled);
        Assert.Null(engine.NextVisit(5));
        Assert.Null(engine.BeginEncounter("ray", 5, Cash));
    }

    // ----- O10 Answering an encounter -----

    [Fact]
    public void PayingSettlesWhenTheCashIsThere()
    {
        (OppsEngine engine, CustomerRecord ray, Encounter demand) = DemandOnDay3();
        // The first option's cost is the tribute. A dollar short is refused, and the demand stays
        // pending.
        float tribute = demand.Options[0].Cost;
        ResolutionResult broke = engine.Resolve(ResolutionKind.PayTribute, 3, tribute - 1f);
        Assert.False(broke.Accepted);
        Assert.Equal("Not enough cash", broke.Title);
        Assert.Same(demand, engine.PendingEncounter);

        // Paying applies cash, relationship and notice effects in that order, pacifies ray, adds
        // the tribute to his total, and clears the pending encounter. With nothing pending, any
        // resolution is refused.
        ResolutionResult paid = engine.Resolve(ResolutionKind.PayTribute, 3, Cash);
        Assert.True(paid.Accepted);
        Assert.Equal(new[] { EffectKind.Cash, EffectKind.Relationship, EffectKind.Notify }, paid.Effects.Select(e => e.Kind));
        Assert.Equal(-tribute, paid.Effects[0].Amount);
        Assert.Equal(OppStatus.Pacified, ray.Status);
        Assert.Equal(tribute, ray.TotalPaid);
        Assert.Null(engine.PendingEncounter);
        ResolutionResult nothing = engine.Resolve(ResolutionKind.Refuse, 3, Cash);
        Assert.False(nothing.Accepted);
        Assert.Equal("Nothing waiting", nothing.Title);
    }

    [Fact]
    public void RefusingOrIgnoringDrawsTheVendetta()
    {
        (OppsEngine engine, CustomerRecord ray, _) = DemandOnDay3();
        // Ray's vendetta here is Sabotage, which shows up as a negative "sabotage" effect when he
        // is defied.
        Assert.Equal(VendettaKind.Sabotage, ray.Vendetta);
        // Refusing on day 3 brings a sabotage effect of −60, a Humiliated grudge of 9.72, Defiance
        // 1, and his next move on day 5.
        ResolutionResult refused = engine.Resolve(ResolutionKind.Refuse, 3, 10000f);
        Assert.Equal(-60f, refused.Effects.Single(e => e.Text == "sabotage").Amount, 3);
        Assert.Equal(9.72f, GrudgeOf(ray, GrudgeKind.Humiliated).Severity, 3);
        Assert.Equal(5, ray.NextMoveDay);
        Assert.Equal(1, ray.Defiance);

        // Ignoring on day 5 costs more (−81), sets the next move for day 6, and raises Defiance to
        // 2.
        engine.TickDay(5, Cash);
        ResolutionResult ignored = engine.Resolve(ResolutionKind.Ignore, 5, 10000f);
        Assert.Equal("Ignored", ignored.Title);
        Assert.Equal(-81f, ignored.Effects.Single(e => e.Text == "sabotage").Amount, 3);
        Assert.Equal(6, ray.NextMoveDay);
        Assert.Equal(2, ray.Defiance);
    }

    [Fact]
    public void ThreatsCowOrBackfire()
    {
        (OppsEngine engine, CustomerRecord ray, _) = DemandOnDay3();
        // Here the first threat succeeds: ray is Cowed until day 7, and his threat chance becomes
        // 0.63.
        ResolutionResult won = engine.Resolve(ResolutionKind.Threaten, 3, Cash);
        Assert.Equal("Threatened", won.Title);
        Assert.Equal(OppStatus.Cowed, ray.Status);
        Assert.Equal("Cowed until Day 7", engine.StatusLabel(ray));
        Assert.Equal(0.63f, engine.ThreatChance(ray), 3);
        engine.TickDay(8, Cash);
        Assert.Equal(OppStatus.Active, ray.Status);

        // The second threat, on day 8, fails: one failed threat, a Humiliated grudge of 22, and a
        // 0.1 relationship loss. The stats count one win and one loss.
        ResolutionResult lost = engine.Resolve(ResolutionKind.Threaten, 8, Cash);
        Assert.Equal(1, ray.FailedThreats);
        Assert.Equal(22f, GrudgeOf(ray, GrudgeKind.Humiliated).Severity);
        Assert.Equal(-0.1f, lost.Effects.Single(e => e.Kind == EffectKind.Relationship).Amount);
        Assert.Equal(1, engine.State.Stats.ThreatsWon);
        Assert.Equal(1, engine.State.Stats.ThreatsLost);
    }

    [Fact]
    public void ATruceTurnsTheOppUntilItIsBetrayed()
    {
        (OppsEngine engine, CustomerRecord ray, _) = DemandOnDay3();
        // A truce turns ray into a contact and wipes his grudges.
        Assert.True(engine.CanTurn(ray));
        ResolutionResult truce = engine.Resolve(ResolutionKind.Turn, 3, Cash);
        Assert.Equal("Truce", truce.Title);
        Assert.Equal(OppStatus.Turned, ray.Status);
        Assert.Empty(ray.Grudges);
        Assert.Contains(EngineEventKind.Turned, Kinds(engine));
        Assert.Equal("Contact", engine.StatusLabel(ray));

        // Stiffing ray while he is turned breaks the truce: he is Active at rank II with a Twice
        // Betrayed scar and a single Betrayed grudge. That scar now blocks any further truce.
        engine.ObserveDeal(new DealObservation { CustomerId = "ray", Cancelled = true }, 4);
        Assert.Equal(OppStatus.Active, ray.Status);
        Assert.Equal(2, ray.Rank);
        Assert.True(ray.HasScar(ScarKind.TwiceBetrayed));
        Assert.Equal(GrudgeKind.Betrayed, Assert.Single(ray.Grudges).Kind);
        Assert.Equal("Twice Betrayed scar", engine.TruceBlocker(ray));
    }

    [Fact]
    public void NoTruceWithoutTheRelationship()
    {
        OppsEngine engine = NewEngine();
        // Below 55% relationship the demand offers no truce. Choosing one anyway is refused, and
        // the encounter stays pending.
        CustomerRecord ray = StiffedOpp(engine, "ray", 1, 0.5f);
        engine.TickDay(3, Cash);
        Assert.DoesNotContain(engine.PendingEncounter.Options, o => o.Kind == ResolutionKind.Turn);
        ResolutionResult truce = engine.Resolve(ResolutionKind.Turn, 3, Cash);
        Assert.False(truce.Accepted);
        Assert.Equal("No truce", truce.Title);
        Assert.NotNull(engine.PendingEncounter);
        Assert.Equal("relationship below 55%", engine.TruceBlocker(ray));
    }

    // ----- O11 Gift and cutting loose -----

    [Fact]
    public void AGenerousGiftBuysAnOppOff()
    {
        (OppsEngine engine, CustomerRecord ray, Encounter demand) = DemandOnDay3();
        float tribute = engine.TributeFor(ray);
        // A $40 gift is too small, $400 with only $100 on hand is unaffordable, and an unknown
        // customer is refused.
        Assert.Equal("Too small", engine.SendGift("ray", 40f, 3, Cash).Title);
        Assert.Equal("Not enough cash", engine.SendGift("ray", 400f, 3, 100f).Title);
        Assert.False(engine.SendGift("nobody", 400f, 3, Cash).Accepted);

        // A gift of 1.5 times the tribute buys ray off: he is Pacified and the pending demand is
        // resolved. The effects come in the order relationship, cash, notice.
        ResolutionResult gift = engine.SendGift("ray", tribute * 1.5f, 3, Cash);
        Assert.Equal("Bought off", gift.Title);
        Assert.Equal(OppStatus.Pacified, ray.Status);
        Assert.True(demand.Resolved);
        Assert.Equal(new[] { EffectKind.Relationship, EffectKind.Cash, EffectKind.Notify }, gift.Effects.Select(e => e.Kind));
        Assert.Equal(1, engine.State.Stats.Gifts);
    }

    [Fact]
    public void CuttingLooseEscalatesThePactPartner()
    {
        OppsEngine engine = NewEngine();
        PactOfTwo(engine);
        CustomerRecord kim = engine.State.Find("kim");
        engine.DrainEvents();

        // Cutting ray loose sets his relationship to 0.1, retires him, and dissolves the pact. kim
        // escalates to rank II with an Obsession vendetta and a Betrayed grudge of 22, and the
        // Escalation event comes before Retired.
        ResolutionResult cut = engine.CutLoose("ray", 4);
        Assert.Equal(0.1f, cut.Effects.Single(e => e.Kind == EffectKind.SetRelationship).Amount);
        Assert.Equal(OppStatus.Retired, engine.State.Find("ray").Status);
        Assert.Empty(engine.State.Pacts);
        Assert.Equal(2, kim.Rank);
        Assert.Equal(VendettaKind.Obsession, kim.Vendetta);
        Assert.Equal(22f, GrudgeOf(kim, GrudgeKind.Betrayed).Severity);
        Assert.Equal(new[] { EngineEventKind.Escalation, EngineEventKind.Retired }, Kinds(engine));
        // A retired opp cannot be cut loose again or sent a gift.
        Assert.Equal("Nothing to cut", engine.CutLoose("ray", 4).Title);
        Assert.Equal("Not a threat", engine.SendGift("ray", 400f, 4, Cash).Title);
    }

    // ----- O12 Repair of false handover charges -----

    [Fact]
    public void FalseHandoverChargesAreRepaired()
    {
        OppsEngine engine = NewEngine();
        CustomerRecord ray = StiffedOpp(engine, "ray", 1);
        engine.ObserveCustomer(Customer("lee"), 1);
        // Lee's deal, with almost nothing handed over, records "100% short" and makes him rank I.
        // Kim's 80% deal at quality 0 gives her two grudges.
        engine.ObserveDeal(new DealObservation { CustomerId = "lee", QuantityMatch = 0.001f }, 1);
        engine.ObserveCustomer(Customer("kim"), 1);
        engine.ObserveDeal(new DealObservation { CustomerId = "kim", QuantityMatch = 0.8f, LowestQuality = 0 }, 1);
        CustomerRecord lee = engine.State.Find("lee");
        Assert.Equal("100% short", GrudgeOf(lee, GrudgeKind.Shortchanged).Note);
        Assert.Equal(1, lee.Rank);

        // The repair on day 2 returns 2 and demotes two opps. Ray goes back to Watching at rank 0
        // with no epithet and no memory of the missed handovers, and lee drops to rank 0. Kim's
        // two grudges stay.
        Assert.Equal(2, engine.RepairFalseHandoverCharges(2, out int demoted));
        Assert.Equal(2, demoted);
        Assert.Equal(0, ray.Rank);
        Assert.Equal(OppStatus.Watching, ray.Status);
        Assert.Equal("", ray.Epithet);
        Assert.DoesNotContain(ray.Memory, m => m.Text.Contains("you never showed"));
        Assert.Equal(0, lee.Rank);
        Assert.Equal(2, engine.State.Find("kim").Grudges.Count);
        // Running the repair again on day 3 finds nothing.
        Assert.Equal(0, engine.RepairFalseHandoverCharges(3, out demoted));
        Assert.Equal(0, demoted);
    }

    // ----- O13 Figures for the screens -----

    [Fact]
    public void FiguresFollowRankScarsAndStanding()
    {
        OppsEngine engine = NewEngine();
        CustomerRecord ray = StiffedOpp(engine, "ray", 1);
        engine.ObserveCustomer(Customer("kim"), 1);
        CustomerRecord kim = engine.State.Find("kim");
        // The tribute is (150 + 40 + notoriety × 1.5 / 5) × 1.2, where 1.2 is the Veteran factor
        // listed next.
        Assert.Equal(Guard.RoundMoney((150f + 40f + engine.Notoriety * 1.5f / 5f) * 1.2f), engine.TributeFor(ray));
        Assert.Equal(new[] { "Veteran ×1.2" }, engine.TributeFactors(ray));
        // Before any scars: threat chance 0.53, decay 1.2, rumours reaching 3 at 0.05, full gift
        // relief, and a rank floor of I. The score of 58 is the two Stiffed grudges at 29 each.
        Assert.Equal(0.53f, engine.ThreatChance(ray), 3);
        // A truce is "too soon" for an opp born on day 1; kim, a watcher, is "not an opp".
        Assert.Equal("too soon after they turned", engine.TruceBlocker(ray));
        Assert.Equal("not an opp", engine.TruceBlocker(kim));
        Assert.Equal(1.2f, engine.GrudgeDecayFor(ray), 4);
        Assert.Equal(3, engine.RumorReachFor(ray));
        Assert.Equal(0.05f, engine.RumorDamageFor(ray, false), 4);
        Assert.Equal(1f, engine.GiftReliefScale(ray));
        Assert.Equal(1, engine.RankFloorFor(ray));
        Assert.Equal(58f, engine.GrudgeScore(ray), 3);
        Assert.Equal("Rank I — Sore Customer", engine.StatusLabel(ray));
        Assert.Equal("Watching", engine.StatusLabel(kim));
        Assert.Equal("Cold", engine.NotorietyLabel());

        foreach (ScarKind kind in new[] { ScarKind.Scarred, ScarKind.BurnMark, ScarKind.Oathbreaker, ScarKind.MissingEar, ScarKind.LooseLips, ScarKind.IronJaw })
            ray.Scars.Add(new Scar { Kind = kind });
        // Only the three scars that raise demands join the tribute factors, in the listed order,
        // each shown as a whole percent.
        Assert.Equal(new[] { "Veteran ×1.2", "Scarred +15%", "Burn Mark +10%", "Oathbreaker +10%" }, engine.TributeFactors(ray));
        // Iron Jaw takes 0.15 off the threat chance (0.53 to 0.38). Burn Mark and Oathbreaker stop
        // decay, and Missing Ear adds one to the reach (3 to 4). Oathbreaker halves gift relief,
        // and Scarred sets the rank floor at II.
        Assert.Equal(0.38f, engine.ThreatChance(ray), 3);
        Assert.Equal(0f, engine.GrudgeDecayFor(ray));
        Assert.Equal(4, engine.RumorReachFor(ray));
        Assert.Equal(0.10125f, engine.RumorDamageFor(ray, true), 4);
        Assert.Equal(0.5f, engine.GiftReliefScale(ray));
        Assert.Equal(2, engine.RankFloorFor(ray));
        // By day 3 the truce is no longer too soon and becomes available.
        engine.TickDay(3, Cash);
        Assert.True(engine.CanTurn(ray));
        Assert.Equal("available", engine.TruceBlocker(ray));
    }
}
