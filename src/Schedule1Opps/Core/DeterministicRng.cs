/*
 * A small seeded random number generator (SplitMix64) whose whole position is one ulong, State.
 * Building a new generator from a saved State continues the same sequence, so a reloaded save
 * draws exactly what the running one would have. Every NextInt and Chance call takes exactly one
 * draw, whatever its range or chance, so callers can count how far the sequence moves. SeedFrom
 * hashes a string with 64-bit FNV-1a, which gives the same seed on every runtime.
 */
namespace Schedule1Opps.Core
{
    public sealed class DeterministicRng
    {
        public DeterministicRng(ulong state)
        {
            State = state;
        }

        /// <summary>The position in the sequence; save it and pass it back to resume.</summary>
        public ulong State { get; private set; }

        public static ulong SeedFrom(string text)
        {
            unchecked
            {
                ulong hash = 14695981039346656037UL;
                if (text != null)
                {
                    for (int i = 0; i < text.Length; i++)
                    {
                        hash ^= text[i];
                        hash *= 1099511628211UL;
                    }
                }
                return hash;
            }
        }

        /// <summary>A number from min up to but not including maxExclusive; min when the range is empty.</summary>
        public int NextInt(int min, int maxExclusive)
        {
            ulong draw = Next();
            if (maxExclusive <= min) return min;
            return min + (int)(draw % (ulong)((long)maxExclusive - min));
        }

        /// <summary>True with the given probability: never at 0 or below, always at 1 or above.</summary>
        public bool Chance(float probability)
        {
            double roll = (Next() >> 11) * (1.0 / (1UL << 53));
            return roll < probability;
        }

        private ulong Next()
        {
            unchecked
            {
                State += 0x9E3779B97F4A7C15UL;
                ulong z = State;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                return z ^ (z >> 31);
            }
        }
    }
}
