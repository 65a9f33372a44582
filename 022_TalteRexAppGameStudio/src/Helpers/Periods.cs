/*
 * Maps a leaderboard period and a UTC instant to string keys: the current key, the key before it,
 * the end of the current period, a run of recently closed keys, and a requested key checked
 * against the period's format. All of them build keys through KeyFor, so the formats stay
 * identical across the methods. Periods other than DAILY, WEEKLY and MONTHLY fall through to the
 * single all-time key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TalteRex.App.GameStudio.Helpers
{
    /// <summary>Typed UTC period keys: DAILY = yyyy-MM-dd, WEEKLY = YYYY-Www (ISO 8601 week), MONTHLY = yyyy-MM, ALL = ALL_TIME.</summary>
    public static class Periods
    {
        public const string AllTimeKey = "ALL";

        /// <summary>
        /// The ISO week-year can differ from the calendar year: 2027-01-01 is a Friday and gives
        /// 2026-W53.
        /// </summary>
        public static string KeyFor(string period, DateTime utc) => period switch
        {
            "DAILY" => utc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            "WEEKLY" => $"{ISOWeek.GetYear(utc):D4}-W{ISOWeek.GetWeekOfYear(utc):D2}",
            "MONTHLY" => utc.ToString("yyyy-MM", CultureInfo.InvariantCulture),
            _ => AllTimeKey,
        };

        /// <summary>
        /// Returns the exclusive start of the next period, for example the Monday 00:00 after the
        /// current ISO week; all-time gives null.
        /// </summary>
        public static DateTime? EndsAt(string period, DateTime utc) => period switch
        {
            "DAILY" => utc.Date.AddDays(1),
            "WEEKLY" => ISOWeek.ToDateTime(ISOWeek.GetYear(utc), ISOWeek.GetWeekOfYear(utc), DayOfWeek.Monday).AddDays(7),
            "MONTHLY" => new DateTime(utc.Year, utc.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1),
            _ => null,
        };

        /// <summary>
        /// For MONTHLY, the day before the first of the month lies in the previous month, so any
        /// day in March gives the February key.
        /// </summary>
        public static string PreviousKey(string period, DateTime utc) => period switch
        {
            "DAILY" => KeyFor(period, utc.Date.AddDays(-1)),
            "WEEKLY" => KeyFor(period, utc.Date.AddDays(-7)),
            "MONTHLY" => KeyFor(period, new DateTime(utc.Year, utc.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(-1)),
            _ => AllTimeKey,
        };

        public static List<string> RecentClosedKeys(string period, DateTime utc, int count)
        {
            var keys = new List<string>();
            if (KeyFor(period, utc) == AllTimeKey) return keys;          // one permanent category — no rotation
            DateTime AnchorBack(int i) => period switch
            {
                "DAILY" => utc.Date.AddDays(-i),
                "WEEKLY" => utc.Date.AddDays(-7 * i),
                _ => new DateTime(utc.Year, utc.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(-i),
            };
            // Keys come oldest first and exclude the current period: DAILY with count 3 on
            // 2026-05-28 gives 2026-05-25, 2026-05-26 and 2026-05-27. A count of zero or less
            // gives an empty list.
            for (var i = Math.Max(0, count); i >= 1; i--)
                keys.Add(KeyFor(period, AnchorBack(i)));
            return keys;
        }

        /// <summary>The service's own period label → canonical key ("current"/"previous" relative to today). Null if malformed.</summary>
        public static string Resolve(string period, string requested, DateTime utc)
        {
            var requestedKey = (requested ?? "").Trim();
            if (requestedKey.Length == 0 || requestedKey.Equals("current", StringComparison.OrdinalIgnoreCase)) return KeyFor(period, utc);
            if (requestedKey.Equals("previous", StringComparison.OrdinalIgnoreCase)) return PreviousKey(period, utc);
            // Matched keys are returned upper-cased, so "2026-w22" resolves to "2026-W22". The
            // date formats hold only digits and separators and are unchanged.
            var key = requestedKey.ToUpperInvariant();
            var valid = period switch
            {
                "DAILY" => DateTime.TryParseExact(requestedKey, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _),
                "WEEKLY" => key.Length == 8 && key[4] == '-' && key[5] == 'W'                        // e.g. "2026-W22"; lower-case "w" is accepted on input
                            && int.TryParse(key[..4], NumberStyles.None, CultureInfo.InvariantCulture, out var weekYear)
                            && int.TryParse(key[6..], NumberStyles.None, CultureInfo.InvariantCulture, out var week)
                            && week is >= 1 and <= 53,
                "MONTHLY" => DateTime.TryParseExact(requestedKey, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out _),
                _ => key == Periods.AllTimeKey,
            };
            return valid ? key : null;
        }
    }
}
