/*
 * Converts between 2048 tile values, their powers of two and milestone text, and reads the best
 * power reached from a completion meta dictionary. OfValue and ParseMilestone share the
 * power-of-two test, and MilestoneName writes the text form that ParseMilestone reads back: the
 * tile value, or "p" plus the power.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using TalteRex.App.GameStudio.Helpers;

namespace TalteRex.App.GameStudio.Rules
{
    /// <summary>2048's tile is stored as a power: tile t = 2^power. Milestones are powers.</summary>
    public static class TilePower
    {
        /// <summary>Milestones up to 2^62 are named by their tile value; beyond that they are named "p&lt;power&gt;".</summary>
        public const int ValueNameMaxPower = 62;
        public const int MaxPower = 1000;

        /// <summary>
        /// A power of two has exactly one set bit, so tile &amp; (tile - 1) is zero. Values below 2
        /// are refused first, so 0, 1 and negatives give null. Example: 2048 gives 11, while 3000
        /// gives null.
        /// </summary>
        public static int? OfValue(long tile) => tile < 2 || (tile & (tile - 1)) != 0 ? (int?)null : (int)Math.Log2(tile);

        /// <summary>Best power from completion meta, preferring the explicit integer "BestPower"; -1 if present but invalid, null if neither is present.</summary>
        public static int? Best(Dictionary<string, object> meta)
        {
            var bp = GsJson.Get(meta, "BestPower");
            if (bp != null)
            {
                var d = GsJson.ToDecimal(bp);
                // Example: 11 or 11.0 gives 11, while 11.5, 0 or 1001 give -1.
                return d is decimal v && v == Math.Truncate(v) && v >= 1 && v <= MaxPower ? (int)v : -1;
            }
            var bt = GsJson.Get(meta, "BestTile");
            if (bt != null) { var t = OfValue(GsJson.ToLong(bt, -1)); return t ?? -1; }
            return null;
        }

        public static int? ParseMilestone(string text)
        {
            if (text.StartsWith("p", StringComparison.Ordinal))
            {
                // NumberStyles.None rejects signs and spaces, so "p+5" and "p 5" return null.
                if (!int.TryParse(text[1..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var r) || r is < 1 or > MaxPower) return null;
                return r;
            }
            if (!long.TryParse(text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n)) return null;
            return OfValue(n);
        }

        public static string MilestoneName(int power) => power > ValueNameMaxPower ? "p" + power.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                                                                    : (1L << power).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
