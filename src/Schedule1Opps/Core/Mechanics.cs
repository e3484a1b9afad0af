/*
 * Formulas the engine and the text share: the price of a bribe, the severity of a robbery, the
 * short texts that show multipliers and percentages, and one line per scar saying what it does.
 * Every function is pure; money results are rounded to whole dollars.
 */
using System;
using System.Globalization;

namespace Schedule1Opps.Core
{
    public static class Mechanics
    {
        /// <summary>
        /// The base, plus a step per rank and the heat factor per point of notoriety, scaled by
        /// difficulty and capped: base 300, step 150, rank II and notoriety 20 at 5 per point give
        /// $700.
        /// </summary>
        public static float BribeAmount(float baseAmount, float rankStep, int rank, float notoriety, float heatFactor, float difficulty, float cap)
        {
            float amount = (baseAmount + rankStep * Math.Max(0, rank) + Math.Max(0f, notoriety) * heatFactor) * difficulty;
            return Guard.RoundMoney(Guard.Clamp(amount, 0f, cap));
        }

        /// <summary>
        /// The base severity plus the share of the victim's cash taken times the share severity,
        /// scaled by price sensitivity and difficulty and capped: taking everything at base 15 and
        /// share 25 gives 40.
        /// </summary>
        public static float RobberySeverity(float taken, float available, float baseSeverity, float shareSeverity, float priceSensitivity, float difficulty, float maxSeverity)
        {
            float share = available > 0.01f ? Guard.Clamp(taken / available, 0f, 1f) : 0f;
            return Guard.Clamp((baseSeverity + share * shareSeverity) * priceSensitivity * difficulty, 0f, maxSeverity);
        }

        /// <summary>For example, 1.5 gives "×1.5" and 1.15 gives "×1.15".</summary>
        public static string Multiplier(float value) => "×" + value.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>A fraction as whole percent: 0.15 gives "15%".</summary>
        public static string Percent(float fraction) => ((int)Math.Round(fraction * 100f)).ToString(CultureInfo.InvariantCulture) + "%";

        public static string ScarEffect(ScarKind kind)
        {
            switch (kind)
            {
                case ScarKind.Scarred: return "Demands 15% more, and never falls below Rank II.";
                case ScarKind.MissingEar: return "Their rumours reach one more person.";
                case ScarKind.BurnMark: return "Demands 10% more, and their grudges no longer fade.";
                case ScarKind.IronJaw: return "Threats against them are 15% less likely to work.";
                case ScarKind.LooseLips: return "Their rumours hurt 50% more.";
                case ScarKind.Oathbreaker: return "Demands 10% more, gifts calm them half as much, and their grudges no longer fade.";
                case ScarKind.TwiceBetrayed: return "They will never accept a truce again.";
                case ScarKind.Deathmarked: return "Never falls below Rank II.";
                default: return "";
            }
        }
    }
}
