/*
 * Keeps, for one save, a map from player key to that player's bag record, and round-trips it
 * through a line-based text format. The usual order is Parse with the active save identity, then
 * MarkBought when a player buys and Bind once the bag is placed. ClearMissingBindings drops ids no
 * longer present, and Serialize stores the ledger again. When the stored save identity does not
 * match the active one, the ledger is emptied rather than carrying records across saves. Keys
 * compare ordinally, so case matters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace QuantumStorage.Core;

/// <summary>
/// Per-save record of which players bought a bag and which placed bag belongs to them.
/// </summary>
public sealed class BagLedger
{
    /// <summary>
    /// Parse treats any text whose first line is not exactly this as empty.
    /// </summary>
    const string Header = "QS1";

    readonly Dictionary<string, PlayerBag> _players = new Dictionary<string, PlayerBag>(StringComparer.Ordinal);

    public string SaveSlot { get; private set; }

    public long SaveCreatedTicks { get; private set; }

    /// <summary>
    /// Set to true by ResetForSave when it clears the map. Nothing here sets it back to false.
    /// </summary>
    public bool IdentityReset { get; private set; }

    public BagLedger(string saveSlot, long saveCreatedTicks)
    {
        SaveSlot = saveSlot ?? "";
        // A null slot becomes empty, and negative ticks become 0.
        SaveCreatedTicks = Math.Max(0L, saveCreatedTicks);
    }

    public IEnumerable<KeyValuePair<string, PlayerBag>> Players => _players;

    public PlayerBag Get(string playerKey)
    {
        if (string.IsNullOrEmpty(playerKey)) return null;
        // A null or empty key gets null. GetOrCreate below adds a fresh, unbought record instead.
        return _players.TryGetValue(playerKey, out PlayerBag bag) ? bag : null;
    }

    public PlayerBag GetOrCreate(string playerKey)
    {
        if (string.IsNullOrEmpty(playerKey)) return null;
        if (_players.TryGetValue(playerKey, out PlayerBag bag)) return bag;
        bag = new PlayerBag();
        _players[playerKey] = bag;
        return bag;
    }

    public bool CanBuy(string playerKey)
    {
        PlayerBag bag = Get(playerKey);
        // Unknown players can buy. Once Bought is set, each player can buy only once, even after
        // the binding is cleared.
        return bag == null || !bag.Bought;
    }

    /// <summary>
    /// Returns false for an already-bought player or an empty key, and stamps the time on success.
    /// </summary>
    public bool MarkBought(string playerKey)
    {
        if (!CanBuy(playerKey)) return false;
        PlayerBag bag = GetOrCreate(playerKey);
        if (bag == null) return false;
        bag.Bought = true;
        bag.LastSeenUnix = NowUnix();
        return true;
    }

    public bool Bind(string playerKey, string bagGuid, string label)
    {
        if (string.IsNullOrEmpty(playerKey) || string.IsNullOrEmpty(bagGuid)) return false;
        PlayerBag bag = Get(playerKey);
        if (bag == null || !bag.Bought) return false;
        // Binding again with the same id only refreshes the label and time. A different id is
        // refused while one is held; Rebind allows that instead.
        if (!string.IsNullOrEmpty(bag.BagGuid) && !string.Equals(bag.BagGuid, bagGuid, StringComparison.Ordinal)) return false;
        bag.BagGuid = bagGuid;
        bag.Label = label ?? "";
        bag.LastSeenUnix = NowUnix();
        return true;
    }

    public bool Rebind(string playerKey, string bagGuid, string label)
    {
        if (string.IsNullOrEmpty(playerKey) || string.IsNullOrEmpty(bagGuid)) return false;
        PlayerBag bag = Get(playerKey);
        // Still requires a purchase, but replaces any existing id.
        if (bag == null || !bag.Bought) return false;
        bag.BagGuid = bagGuid;
        bag.Label = label ?? "";
        bag.LastSeenUnix = NowUnix();
        return true;
    }

    public bool ClearBinding(string playerKey)
    {
        PlayerBag bag = Get(playerKey);
        // Bought stays set, so the player may bind a new bag but cannot buy another.
        if (bag == null || string.IsNullOrEmpty(bag.BagGuid)) return false;
        bag.BagGuid = "";
        bag.Label = "";
        bag.LastSeenUnix = NowUnix();
        return true;
    }

    public bool ClearMissingBindings(ICollection<string> presentGuids)
    {
        bool changed = false;
        foreach (PlayerBag bag in _players.Values)
        {
            if (string.IsNullOrEmpty(bag.BagGuid)) continue;
            // A null set counts as nothing present and clears every binding. The method returns
            // whether any record changed.
            if (presentGuids != null && presentGuids.Contains(bag.BagGuid)) continue;
            bag.BagGuid = "";
            bag.Label = "";
            bag.LastSeenUnix = NowUnix();
            changed = true;
        }
        return changed;
    }

    public void SetSaveIdentity(string slot, long createdTicks)
    {
        // A null slot or non-positive ticks keep the stored values. Unlike ResetForSave, this
        // never clears entries.
        SaveSlot = slot ?? SaveSlot;
        if (createdTicks > 0L) SaveCreatedTicks = createdTicks;
    }

    /// <summary>
    /// Clears all entries when the given save identity differs from the stored one.
    /// Returns true when a reset happened.
    /// </summary>
    public bool ResetForSave(string slot, long createdTicks)
    {
        slot = slot ?? "";
        createdTicks = Math.Max(0L, createdTicks);
        // Slots compare ignoring case, and ticks only when both sides are positive. Example:
        // stored "A"/100 keeps its entries against "a"/100 or "a"/0, but resets against "a"/200.
        bool same = string.Equals(SaveSlot, slot, StringComparison.OrdinalIgnoreCase);
        if (same && createdTicks > 0L && SaveCreatedTicks > 0L) same = createdTicks == SaveCreatedTicks;
        // An empty stored slot always resets, even when the given slot is also empty.
        if (same && SaveSlot.Length > 0) return false;

        _players.Clear();
        SaveSlot = slot;
        SaveCreatedTicks = createdTicks;
        IdentityReset = true;
        return true;
    }

    public string Serialize()
    {
        var sb = new StringBuilder();
        sb.Append(Header).Append('\n');
        sb.Append("slot=").Append(Encode(SaveSlot)).Append('\n');
        sb.Append("created=").Append(SaveCreatedTicks.ToString(CultureInfo.InvariantCulture)).Append('\n');

        var keys = new List<string>(_players.Keys);
        // Keys are sorted so the same contents always produce the same text.
        keys.Sort(StringComparer.Ordinal);
        foreach (string key in keys)
        {
            PlayerBag bag = _players[key];
            // Each text field is Base64, whose alphabet has no '|' or newline, so values cannot
            // break the five-field line.
            sb.Append("player=")
                .Append(Encode(key)).Append('|')
                .Append(Encode(bag.BagGuid)).Append('|')
                .Append(Encode(bag.Label)).Append('|')
                .Append(bag.Bought ? "1" : "0").Append('|')
                .Append(bag.LastSeenUnix.ToString(CultureInfo.InvariantCulture))
                .Append('\n');
        }
        return sb.ToString();
    }

    public static BagLedger Parse(string text, string activeSlot, long activeCreatedTicks)
    {
        var ledger = new BagLedger(activeSlot, activeCreatedTicks);
        if (string.IsNullOrEmpty(text)) return ledger;

        // Carriage returns are removed so CRLF text still splits into the expected lines.
        string[] lines = text.Replace("\r", "").Split('\n');
        if (lines.Length == 0 || lines[0] != Header) return ledger;

        string slot = "";
        long created = 0L;
        var playerLines = new List<string>();
        for (int i = 1; i < lines.Length; i++)
        {
            string line = lines[i];
            if (string.IsNullOrEmpty(line)) continue;
            // Unknown lines are ignored. A repeated slot= or created= line means the last one
            // wins, and an unparsable created value gives 0.
            if (line.StartsWith("slot=", StringComparison.Ordinal)) slot = Decode(line.Substring(5));
            else if (line.StartsWith("created=", StringComparison.Ordinal)) long.TryParse(line.Substring(8), NumberStyles.Integer, CultureInfo.InvariantCulture, out created);
            else if (line.StartsWith("player=", StringComparison.Ordinal)) playerLines.Add(line.Substring(7));
        }

        ledger.SaveSlot = slot;
        ledger.SaveCreatedTicks = Math.Max(0L, created);
        // The stored identity is loaded, then checked against the active one. On a mismatch the
        // ledger comes back empty, with the active identity and IdentityReset set.
        if (ledger.ResetForSave(activeSlot, activeCreatedTicks)) return ledger;

        foreach (string entry in playerLines)
        {
            string[] parts = entry.Split('|');
            // Records without exactly five fields are skipped, as are those with an empty key or
            // one over 160 characters. A repeated key keeps the last record.
            if (parts.Length != 5) continue;
            string key = Decode(parts[0]);
            if (string.IsNullOrEmpty(key) || key.Length > 160) continue;

            var bag = new PlayerBag
            {
                BagGuid = Decode(parts[1]),
                Label = Decode(parts[2]),
                Bought = parts[3] == "1",
                LastSeenUnix = 0L,
            };
            // An overlong id is dropped rather than cut, while a label is cut to 80 characters.
            if (bag.BagGuid.Length > 80) bag.BagGuid = "";
            if (bag.Label.Length > 80) bag.Label = bag.Label.Substring(0, 80);
            if (long.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out long seen)) bag.LastSeenUnix = Math.Max(0L, seen);
            // A record not marked bought cannot keep a binding.
            if (!bag.Bought) bag.BagGuid = "";
            ledger._players[key] = bag;
        }
        return ledger;
    }

    public static string Encode(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // Null or empty gives empty. Otherwise the result is the value's UTF-8 bytes in Base64.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
    }

    public static string Decode(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        try
        {
            // Invalid Base64 decodes to an empty string instead of throwing, so one damaged field
            // loses only that value.
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Whole seconds since the Unix epoch in UTC, used for every LastSeenUnix stamp.
    /// </summary>
    static long NowUnix() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}
