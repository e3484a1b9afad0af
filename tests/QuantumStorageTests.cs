/*
 * The bag ledger: one purchase per player, binding the placed bag, and the text kept per save.
 */
using System.Collections.Generic;
using System.Linq;
using QuantumStorage.Core;
using Xunit;

public class QuantumStorageTests
{
    [Fact]
    public void EachPlayerBuysOneBag()
    {
        // Each player id can buy only once, so a second MarkBought returns false. Get does not
        // create a record and GetOrCreate does; an empty or null id is refused.
        var ledger = new BagLedger("slot", 100);
        Assert.True(ledger.CanBuy("ann"));
        Assert.True(ledger.MarkBought("ann"));
        Assert.False(ledger.CanBuy("ann"));
        Assert.False(ledger.MarkBought("ann"));
        Assert.True(ledger.Get("ann").Bought);
        Assert.Null(ledger.Get("bob"));
        Assert.False(ledger.GetOrCreate("bob").Bought);
        Assert.True(ledger.CanBuy("bob"));
        Assert.False(ledger.MarkBought(""));
        Assert.Null(ledger.GetOrCreate(null));
    }

    [Fact]
    public void PlacedBagIsBoundUntilItGoesMissing()
    {
        var ledger = new BagLedger("slot", 100);
        // Binding needs a purchase first. Once a bag is bound, a different bag id is refused, but
        // the same id may update its label.
        Assert.False(ledger.Bind("ann", "g1", "Bag"));
        ledger.MarkBought("ann");
        Assert.True(ledger.Bind("ann", "g1", "Bag"));
        Assert.True(ledger.Get("ann").HasPlacedBag);
        Assert.False(ledger.Bind("ann", "g2", "Other"));
        Assert.True(ledger.Bind("ann", "g1", "Renamed"));
        // Rebind replaces the bound bag outright, and a null label is stored as "".
        Assert.True(ledger.Rebind("ann", "g2", null));
        Assert.Equal("", ledger.Get("ann").Label);

        // ClearMissingBindings keeps a binding whose bag id is in the list and treats a null list
        // as every bag missing. It returns whether anything was cleared.
        Assert.False(ledger.ClearMissingBindings(new List<string> { "g2" }));
        Assert.True(ledger.ClearMissingBindings(null));
        Assert.False(ledger.Get("ann").HasPlacedBag);
        Assert.False(ledger.ClearBinding("ann"));

        ledger.Bind("ann", "g3", "Bag");
        // Clearing a binding leaves the purchase in place, so the player still cannot buy again.
        Assert.True(ledger.ClearBinding("ann"));
        Assert.False(ledger.CanBuy("ann"));
    }

    [Fact]
    public void LedgerRoundTripsOnlyForItsOwnSave()
    {
        // The pipe in the id and the newline in the label go through Encode. A parse of the same
        // text, even with CRLF line ends, therefore serializes back identically.
        var ledger = new BagLedger("Slot A", 100);
        ledger.MarkBought("ann|1");
        ledger.Bind("ann|1", "g1", "Ann's bag\nline");
        ledger.MarkBought("bob");
        string text = ledger.Serialize();

        BagLedger same = BagLedger.Parse(text.Replace("\n", "\r\n"), "Slot A", 100);
        Assert.False(same.IdentityReset);
        Assert.Equal(text, same.Serialize());
        Assert.Equal("Ann's bag\nline", same.Get("ann|1").Label);
        Assert.True(same.Get("ann|1").HasPlacedBag);

        // A different creation tick for the same slot marks the identity as reset and drops every
        // player. An unknown header ("QS2" ahead of the text) also yields no players.
        BagLedger other = BagLedger.Parse(text, "Slot A", 200);
        Assert.True(other.IdentityReset);
        Assert.Empty(other.Players);
        Assert.Empty(BagLedger.Parse("QS2\n" + text, "Slot A", 100).Players);
    }

    [Fact]
    public void DamagedRecordsAreSkippedOrTrimmed()
    {
        // Of the three player lines, "only|two" is skipped. Ann's bag id is dropped because her
        // record is not bought. Bob's unreadable "!!" id is dropped, his 90-character label is cut
        // to 80, and his negative last-seen time is raised to 0.
        string text = "QS1\nslot=" + BagLedger.Encode("s") + "\ncreated=x\nplayer=" + BagLedger.Encode("ann") + "|" + BagLedger.Encode("g") + "||0|5\nplayer=only|two\nplayer=" + BagLedger.Encode("bob") + "|!!|" + BagLedger.Encode(new string('x', 90)) + "|1|-4\n";
        BagLedger ledger = BagLedger.Parse(text, "s", 0);
        Assert.Equal(2, ledger.Players.Count());
        Assert.Equal("", ledger.Get("ann").BagGuid);
        Assert.Equal(80, ledger.Get("bob").Label.Length);
        Assert.Equal("", ledger.Get("bob").BagGuid);
        Assert.Equal(0, ledger.Get("bob").LastSeenUnix);
    }

    [Fact]
    public void SaveIdentityDecidesWhenTheLedgerEmpties()
    {
        var ledger = new BagLedger("A", 100);
        ledger.MarkBought("ann");
        // Changing only the slot's case with zero ticks keeps the ledger, while a nonzero tick
        // change empties it. An empty slot with zero ticks also reports a reset.
        Assert.False(ledger.ResetForSave("a", 0));
        Assert.True(ledger.ResetForSave("a", 200));
        Assert.Empty(ledger.Players);
        Assert.True(new BagLedger("", 0).ResetForSave("", 0));

        // A null slot and negative ticks leave the current identity as it is; valid values replace
        // it.
        ledger.SetSaveIdentity(null, -1);
        Assert.Equal("a", ledger.SaveSlot);
        Assert.Equal(200, ledger.SaveCreatedTicks);
        ledger.SetSaveIdentity("B", 300);
        Assert.Equal("B", ledger.SaveSlot);
        Assert.Equal(300, ledger.SaveCreatedTicks);
    }
}
