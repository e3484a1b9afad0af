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
    const float Cash = 5000f;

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
        engine.ObserveCustomer(Customer(id, relationship), day);
        engine.ObserveDeal(new DealObservation { CustomerId = id, Cancelled = true }, day);
        engine.ObserveDeal(new DealObservation { CustomerId = id, Cancelled = true }, day);
        return engine.State.Find(id);
    }

    static Grudge GrudgeOf(CustomerRecord record, GrudgeKind kind) => record.Grudges.FirstOrDefault(g => g.Kind == kind);

    static List<EngineEventKind> Kinds(OppsEngine engine) => engine.DrainEvents().Select(e => e.Kind).ToList();

    // ----- O1 Save and load -----

    [Fact]
    public void SaveLoadsBackUnchangedAndTheRandomSequenceGoesOn()
    {
        OppsEngine engine = NewEngine();
        CustomerRecord ray = StiffedOpp(engine, "ray", 1);
        ray.Profile.Name = "Ray \"Quiet\" Ünal\\\n\t\u0001";
        StiffedOpp(engine, "kim", 1);
        engine.ObserveRobbery(new RobberyObservation { Day = 1, CustomerId = "lee", AmountTaken = 50f, CashOnHand = 80f });
        engine.ObserveCustomer(Customer("lee"), 1);
        engine.ObserveDeath("lee", 1, 9);
        engine.ObserveOfficer(new OfficerObservation { Kind = OfficerIncident.Assaulted, OfficerId = "cop", Name = "Officer Dunn", Day = 1 });
        for (int day = 2; day <= 4; day++) engine.TickDay(day, Cash);
        Assert.NotNull(engine.PendingEncounter);
        Assert.NotEmpty(engine.State.Pacts);

        string text = SaveCodec.Encode(engine.Export("slot"), true);
        GameState decoded = SaveCodec.Decode(SaveCodec.Encode(engine.Export("slot"), false), out List<string> warnings);
        var importWarnings = new List<string>();
        OppsEngine loaded = OppsEngine.Import(decoded, new BalanceConfig(), "1.0", importWarnings);

        Assert.Empty(warnings);
        Assert.Empty(importWarnings);
        Assert.Equal(text, SaveCodec.Encode(loaded.Export("slot"), true));
        Assert.Equal(ray.Profile.Name, loaded.State.Find("ray").Profile.Name);
        for (int i = 0; i < 5; i++) Assert.Equal(engine.Rng.NextInt(0, 1000000), loaded.Rng.NextInt(0, 1000000));
    }

    [Fact]
    public void DecodeWarnsAboutWhatItCannotRead()
    {
        GameState broken = SaveCodec.Decode("{\"schema\":1,", out List<string> warnings);
        Assert.Empty(broken.Records);
        Assert.StartsWith("Save file is not valid JSON: ", Assert.Single(warnings));

        GameState newer = SaveCodec.Decode("{\"schema\":3,\"lastDay\":7,\"records\":[{\"name\":\"No id\"},{\"id\":\"a\",\"rank\":9,\"grudges\":[{\"kind\":3,\"severity\":150},{\"severity\":0}]}],\"pacts\":[{\"id\":\"p\",\"members\":[\"a\",5,\"\"]}]}", out warnings);
        Assert.Equal(3, warnings.Count);
        Assert.Contains("newer", warnings[0]);
        Assert.Equal("Dropped a customer record without an id.", warnings[1]);
        Assert.Equal("Dropped an incomplete blood pact.", warnings[2]);
        Assert.Equal(7, newer.LastDay);
        CustomerRecord record = Assert.Single(newer.Records);
        Assert.Equal(5, record.Rank);
        Assert.Equal(OppStatus.Active, record.Status);
        Assert.Equal(100f, Assert.Single(record.Grudges).Severity);

        SaveCodec.Decode("{}", out warnings);
        Assert.Equal("Save file has no schema number; importing what is readable.", Assert.Single(warnings));
        Assert.Empty(SaveCodec.Decode("", out warnings).Records);
        Assert.Empty(warnings);
    }

    [Fact]
    public void ImportRepairsALoadedState()
    {
        var state = new GameState { LastDay = 9 };
        state.Records.Add(new CustomerRecord { Profile = new CustomerProfile { Id = "a", Name = "A" }, Rank = 2, Status = OppStatus.Active });
        state.Records.Add(new CustomerRecord { Profile = new CustomerProfile { Id = "b", Name = "B old" } });
        state.Records.Add(new CustomerRecord { Profile = new CustomerProfile { Id = "b", Name = "B" }, Rank = 4, Status = OppStatus.Active, Epithet = "The Mark", PactId = "p" });
        state.Records.Add(new CustomerRecord { Profile = new CustomerProfile { Id = "" } });
        state.Encounters.Add(new Encounter { Id = "e", RecordId = "gone" });
        state.Pacts.Add(new Pact { Id = "p", Members = { "b", "gone" } });
        var warnings = new List<string>();

        OppsEngine engine = OppsEngine.Import(state, new BalanceConfig(), "2.0", warnings);

        Assert.Equal(new[] { "a", "b" }, engine.State.Records.Select(r => r.Id));
        Assert.Equal(0, engine.State.Find("a").Rank);
        Assert.Equal(OppStatus.Watching, engine.State.Find("a").Status);
        Assert.Equal("B", engine.State.Find("b").Name);
        Assert.True(engine.State.Find("b").HasScar(ScarKind.IronJaw));
        Assert.Equal("", engine.State.Find("b").PactId);
        Assert.Empty(engine.State.Pacts);
        Assert.True(engine.State.Encounters[0].Resolved);
        Assert.Equal("2.0", engine.State.ModVersion);
        Assert.Equal(4, warnings.Count);
        Assert.True(engine.Dirty);
    }

    // ----- O5 Weapons -----

    [Fact]
    public void WeaponFollowsRankAndIgnoresListOrder()
    {
        var options = new List<WeaponChoice> { new WeaponChoice { Ranged = false, Power = 1f, Id = "bat" }, new WeaponChoice { Id = "" }, null };
        for (int i = 0; i < 8; i++) options.Add(new WeaponChoice { Ranged = true, Power = i, Id = "gun" + i });

        Assert.Equal("bat", WeaponPicker.Choose(options, "ray", 1).Id);
        WeaponChoice top = WeaponPicker.Choose(options, "ray", 5);
        Assert.True(top.Ranged && top.Power >= 3f);
        WeaponChoice mid = WeaponPicker.Choose(options, "ray", 3);
        Assert.InRange(mid.Power, 2f, 5f);
        options.Reverse();
        Assert.Same(mid, WeaponPicker.Choose(options, "ray", 3));
        Assert.Equal("gun0", WeaponPicker.Choose(options.Where(o => o != null && o.Id == "gun0").ToList(), "ray", 1).Id);
        Assert.Null(WeaponPicker.Choose(new List<WeaponChoice> { new WeaponChoice() }, "ray", 1));
        Assert.Null(WeaponPicker.Choose(null, "ray", 1));
    }

    [Fact]
    public void OnlyOppsInPlayCarryAWeapon()
    {
        OppsEngine engine = NewEngine();
        engine.ObserveCustomer(Customer("kim"), 1);
        CustomerRecord ray = StiffedOpp(engine, "ray", 1);

        Assert.False(engine.AssignWeapon("kim", "gun1", "Revolver", 2));
        Assert.False(engine.AssignWeapon("ray", "", "Revolver", 2));
        Assert.True(engine.AssignWeapon("ray", "gun1", "Revolver", 2));
        Assert.False(engine.AssignWeapon("ray", "gun1", "Revolver", 2));
        Assert.Equal(1, ray.WeaponRank);
        Assert.Equal("Started carrying a Revolver.", ray.Memory.Last().Text);
        Assert.True(engine.ClearWeapon("ray"));
        Assert.False(engine.ClearWeapon("ray"));
        Assert.Equal("", ray.WeaponName);
    }

    // ----- O14 Text -----

    [Fact]
    public void TextBuildersSpeakForTheRecord()
    {
        var record = new CustomerRecord { Profile = Customer("ray"), Rank = 4, Epithet = "Light Bag" };
        record.Grudges.Add(new Grudge { Kind = GrudgeKind.Shortchanged, Severity = 20f, Note = "20% short" });
        var rng = new DeterministicRng(7);

        Assert.Equal("$12", Text.Money(12.5f));
        Assert.Equal("$14", Text.Money(13.5f));
        string epithet = Text.Epithet(record, rng, new List<string> { "Short Weight", "The Counter", "Light Bag", "The Tally" });
        Assert.Equal("Half Measure", epithet);
        Assert.Equal("Cust ray has stopped being reasonable. They are calling you \"Light Bag\" now — " + Archetypes.VendettaBlurb(record.Vendetta) + ".", Text.Birth(EngineEventKind.OppBorn, record, ""));
        Assert.Equal("Cust ray and Kim have merged their grudges into one bill.", Text.Birth(EngineEventKind.PactFormed, record, "Kim"));
        Assert.Equal("Rank IV — " + Archetypes.RankTitle(4), Text.RankLine(record));
        Assert.Equal("Cust ray \"Light Bag\" wants a word", Text.EncounterTitle(EncounterKind.Demand, record));
        string body = Text.EncounterBody(EncounterKind.Demand, record, 230f, 12, "", rng);
        Assert.Contains("$230 by Day 12", body);
        Assert.Contains("I paid for a full bag and it was 20% short.", body);
        Assert.Equal("I paid for a full bag and it was 20% short.", Text.DemandReason(record));
        Assert.Contains(Text.VisitOpening(record, rng), new[] { "I counted it when I got home. You owe me.", "You shorted me a whole bag and kept the difference." });
        Assert.Contains("$230", Text.VisitDemand(record, 230f, rng));
        Assert.Equal("Smart. Don't make me come back.", Text.VisitFarewell(record, ResolutionKind.PayTribute, rng));
        Assert.Equal("Roughly 35% odds. Fail and everyone hears about it.", Text.OptionHint(ResolutionKind.Threaten, record, 0f, 0.35f, false));
        Assert.Equal("Pays $300 (blood-pact price). Buys quiet, and proves you can be bought.", Text.OptionHint(ResolutionKind.PayTribute, record, 300f, 0f, true));
        Assert.Equal("Ignored", Text.ResolutionTitle(ResolutionKind.Ignore));
        Assert.Equal("Truce", Text.ResolutionTitle(ResolutionKind.Turn));
        Assert.Contains("Cust ray", Text.PayNarrative(record, 230f, rng));
        Assert.Contains("Cust ray", Text.ThreatenNarrative(record, true, rng));
        Assert.Contains("$40", Text.RobberyNarrative(null, 40f, rng));
        Assert.StartsWith("\"$500, and this never happened,\" The officer says", Text.BribePaid(null, 500f));
        Assert.Contains("$75", Text.GiftNarrative(record, 75f, true));
        Assert.Equal("Day 4 — the bag was light and you both knew it (2g).", Text.GrudgeMemory(GrudgeKind.Shortchanged, 4, "2g"));
        Assert.Equal("Day 4 — you took $40 at gunpoint. I remember the gun.", Text.GrudgeMemory(GrudgeKind.Robbed, 4, "$40"));
        Assert.Equal("Missing Ear", Text.ScarName(ScarKind.MissingEar));
        Assert.Equal(Mechanics.ScarEffect(ScarKind.IronJaw), Text.ScarBlurb(ScarKind.IronJaw));
        Assert.Equal("being robbed at gunpoint", Text.GrudgeName(GrudgeKind.Robbed));
    }

    [Fact]
    public void TextDrawsOnceWhereItChooses()
    {
        var record = new CustomerRecord { Profile = Customer("ray"), AwaitingReturnEncounter = true, TimesKilled = 1 };
        var rng = new DeterministicRng(11);
        var twin = new DeterministicRng(11);

        Assert.Contains("The grave", Text.RefuseNarrative(record, true, rng) + Text.EncounterTitle(EncounterKind.ReturnFromDeath, record));
        Assert.Equal(twin.State, rng.State);
        Text.VisitOpening(record, rng);
        Text.Epithet(record, rng, null);
        Text.EncounterBody(EncounterKind.Shakedown, record, 100f, 3, "", rng);
        twin.NextInt(0, 2);
        twin.NextInt(0, 5);
        Assert.Equal(twin.State, rng.State);
        Assert.Contains(Text.VisitDemand(record, 90f, rng), new[] { "$90. For the grave, the comeback and the inconvenience.", "Dying isn't free. $90 covers the funeral you owe me for." });
        var used = new List<string> { "The Quiet Client", "Left Behind", "The Forgotten", "Empty Chair", "Old Number" };
        string fallback = Text.Epithet(record, rng, used);
        Assert.EndsWith(" of Cust", fallback);
        Assert.Contains(fallback, used);
    }
}
