/*
 * Carries snapshots of what the integration layer saw in the game: a deal, a robbery or an
 * interaction with an officer, as inputs for the core. The defaults describe the ordinary case: a
 * handover by the player, an exact quantity match, quality 2 both delivered and required, one
 * robbery per day, and a middling relationship.
 */
namespace Schedule1Opps.Core
{
    /// <summary>Something the integration layer observed in the game.</summary>
    public sealed class DealObservation
    {
        public int Day;
        public string CustomerId = "";
        public bool Cancelled;
        public float RelationshipDrop;
        public float Payment;
        public int Units;
        public string Drug = "";
        public bool HandoverByPlayer = true;
        /// <summary>How well the quantity matched the order, 0..+.  1.0 is exact.</summary>
        public float QuantityMatch = 1f;
        /// <summary>Lowest quality of any item in the payment.</summary>
        public int LowestQuality = 2;
        /// <summary>The quality the buyer ordered for.</summary>
        public int RequiredQuality = 2;
    }

    public sealed class RobberyObservation
    {
        public int Day;
        public string CustomerId = "";
        public float AmountTaken;
        public float CashOnHand;
        public bool OncePerDay = true;
    }

    /// <summary>An interaction with a named officer.</summary>
    public sealed class OfficerObservation
    {
        public OfficerIncident Kind;
        public string OfficerId = "";
        public string Name = "";
        public int Day;
        public float Relationship = 0.5f;      // normalized 0..1
        /// <summary>
        /// The default 2.5 is the normalized 0.5 scaled by 5, so the two fields start out
        /// consistent; nothing here keeps them in step once either is set.
        /// </summary>
        public float RawRelationship = 0.5f * 5f; // native 0..5
        public float Amount;
    }
}
