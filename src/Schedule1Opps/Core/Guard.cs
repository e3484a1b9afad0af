/*
 * Clamps numbers into range and rounds money. A NaN float goes to the lower bound, so a broken
 * value from a save or the game can never slip through a clamp. Money is rounded to whole dollars,
 * the unit Text.Money shows, with Math.Round's default half-to-even rule.
 */
using System;

namespace Schedule1Opps.Core
{
    public static class Guard
    {
        public static float Clamp(float value, float min, float max)
        {
            if (float.IsNaN(value) || value < min) return min;
            if (value > max) return max;
            return value;
        }

        public static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>For example, 149.6 becomes 150 and 12.5 becomes 12.</summary>
        public static float RoundMoney(float amount) => (float)Math.Round((double)amount, 0);
    }
}
