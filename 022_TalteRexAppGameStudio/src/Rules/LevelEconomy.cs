/*
 * Calendar helpers for the economy: reading and writing yyyy-MM-dd days, a one-day tolerance for
 * report stamps, and the streak arithmetic that turns played days into runs and gifts. Runs
 * reduces the days to sorted distinct dates and splits them into maximal consecutive stretches.
 * GiftsJustified then walks those runs in cycle-sized steps.
 */
using System.Globalization;
using TalteRex.App.GameStudio.Helpers;

namespace TalteRex.App.GameStudio.Rules;

/// <summary>
/// The arithmetic of the progression economy. Calendar days are UTC and
/// written yyyy-MM-dd.
/// </summary>
public static class LevelEconomy
{
    private const string DayFormat = "yyyy-MM-dd";

    /// <summary>Parses the game's own day text; null when it is not one.</summary>
    public static DateTime? ParseDay(string? text) =>
        DateTime.TryParseExact((text ?? "").Trim(), DayFormat, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var day)
            ? DateTime.SpecifyKind(day.Date, DateTimeKind.Utc)
            : null;

    /// <summary>Adds one reported level block to the evidence: its Id is a level the account
    /// reached, so the furthest one stands as MaxLevel.</summary>
    internal static void Observe(Dictionary<string, object?> level, GameStudioApp.LevelEvidence evidence) =>
        evidence.MaxLevel = Math.Max(evidence.MaxLevel, GsJson.ToLong(GsJson.Get(level, "Id"), 0));

    /// <summary>The day as the game stores it.</summary>
    public static string DayText(DateTime day) => day.ToString(DayFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Whether a report's stamp is plausibly "today". Play happens in a
    /// player's clock and it crosses midnight between finishing a level and
    /// sending the report, so a one-day difference is honest play.
    /// </summary>
    public static bool IsLive(DateTime day, DateTime receivedUtc) =>
        Math.Abs((day.Date - receivedUtc.Date).TotalDays) <= 1;

    /// <summary>Whether <paramref name="days"/> holds <paramref name="length"/>
    /// consecutive calendar days starting at <paramref name="first"/>.</summary>
    public static bool Covers(ISet<DateTime> days, DateTime first, int length)
    {
        // A zero or negative length covers nothing, so the result is false rather than vacuously
        // true.
        if (length <= 0)
        {
            return false;
        }
        for (int offset = 0; offset < length; offset++)
        {
            // Only first is truncated to its date, and the set is searched for exact values, so
            // entries holding a time of day never match.
            if (!days.Contains(first.Date.AddDays(offset)))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Every gift a set of played days earns: for each maximal run of
    /// consecutive calendar days, every <c>cycle</c> days from the run's start
    /// gives one gift per milestone length no longer than the cycle that still
    /// fits in the rest of the run.
    /// </summary>
    public static List<(DateTime Gate, int Milestone)> GiftsJustified(
        IEnumerable<DateTime> days, IEnumerable<int> milestones, int cycle)
    {
        var earned = new List<(DateTime, int)>();
        // Non-positive and repeated milestones are dropped and the rest sorted, so gifts at one
        // gate come out shortest first.
        var lengths = milestones.Where(m => m > 0).Distinct().OrderBy(m => m).ToList();
        if (cycle <= 0 || lengths.Count == 0)
        {
            return earned;
        }
        foreach (var (start, runLength) in Runs(days))
        {
            for (int offset = 0; offset < runLength; offset += cycle)
            {
                // A 10-day run with cycle 7 and milestones 3 and 7 gives both gifts at offset 0.
                // At offset 7 it gives only 3, because 7 + 7 exceeds 10. A milestone longer than
                // the cycle never pays.
                foreach (int length in lengths.Where(m => m <= cycle && offset + m <= runLength))
                {
                    earned.Add((start.AddDays(offset), length));
                }
            }
        }
        return earned;
    }

    /// <summary>The maximal runs of consecutive calendar days, in order.</summary>
    public static List<(DateTime Start, int Length)> Runs(IEnumerable<DateTime> days)
    {
        var ordered = days.Select(d => d.Date).Distinct().OrderBy(d => d).ToList();
        var runs = new List<(DateTime, int)>();
        int index = 0;
        while (index < ordered.Count)
        {
            int end = index + 1;
            // Only a date exactly one day after the previous one extends the run, so days 1, 2, 3
            // and 5 give runs of 3 and 1.
            while (end < ordered.Count && ordered[end] == ordered[end - 1].AddDays(1))
            {
                end++;
            }
            runs.Add((ordered[index], end - index));
            index = end;
        }
        return runs;
    }
}
