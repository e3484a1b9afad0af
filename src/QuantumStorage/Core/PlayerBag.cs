/*
 * Holds one player's bag record. HasPlacedBag is true only when the bag is bought and bound to a
 * non-empty bag id.
 */
namespace QuantumStorage.Core;

public sealed class PlayerBag
{
    public bool Bought { get; set; }

    public string BagGuid { get; set; }

    public string Label { get; set; }

    public long LastSeenUnix { get; set; }

    public bool HasPlacedBag => Bought && !string.IsNullOrEmpty(BagGuid);
}
