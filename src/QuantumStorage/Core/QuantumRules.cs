/*
 * Fixed settings for a placeable storage backpack: its item id, display name and shop description,
 * default price, access distance, automatic and manual bind ranges and capacity. All of them are
 * compile-time constants with no behaviour of their own.
 */
namespace QuantumStorage.Core
{
    /// <summary>Pure rules for the quantum backpack, so they can be tested without launching Unity.</summary>
    public static class QuantumRules
    {
        public const string ItemId = "quantum_backpack";
        public const string DisplayName = "Quantum Backpack";
        public const string Description =
            "A purple backpack that folds space. Place one in the world, then press B to open it from anywhere. One per player.";

        public const float DefaultPrice = 7500f;
        public const float MaxAccessDistance = 10000f;

        public const float AutoBindRange = 4f;

        // Wider than the automatic bind range.
        public const float ManualBindRange = 8f;
        public const int Capacity = 20;
    }
}
