namespace TalteRex.App.Courses.Helpers;

/// <summary>
/// Course eligibility is authored as a free-text, comma separated list.
/// These helpers split, de-duplicate and compare such lists consistently.
/// </summary>
public static class CountryList
{
    /// <summary>
    /// Entries are compared case- and dash-insensitively, but the first spelling seen is the one
    /// kept. For example, "France, france ,, FRANCE" gives just ["France"].
    /// </summary>
    public static List<string> Split(string? value)
    {
        var parts = new List<string>();
        if (string.IsNullOrWhiteSpace(value)) return parts;

        var seen = new HashSet<string>();
        foreach (var raw in value.Split(','))
        {
            var trimmed = raw.Trim();
            if (trimmed.Length == 0) continue;

            var key = NormalizeForCompare(trimmed);
            if (!seen.Add(key)) continue;

            parts.Add(trimmed);
        }
        return parts;
    }

    /// <summary>
    /// Produces the canonical stored form, joined with ", ".
    /// </summary>
    public static string Normalize(string? value)
    {
        return string.Join(", ", Split(value));
    }

    /// <summary>
    /// An empty or blank wanted list matches everything, including an empty stored list. Otherwise
    /// at least one normalised entry has to appear in both lists.
    /// </summary>
    public static bool Matches(string? stored, string? wanted)
    {
        var asked = Split(wanted).Select(NormalizeForCompare).ToHashSet();
        if (asked.Count == 0) return true;

        return Split(stored).Any(country => asked.Contains(NormalizeForCompare(country)));
    }

    public static string NormalizeForCompare(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        // Collapse the dash/underscore variants an author can reasonably mix in,
        // so "United-Germany" still finds a learner registered as "United Germany".
        var spaced = value.Replace('-', ' ').Replace('_', ' ');
        // Collapses runs of spaces and lowercases invariantly, so "  Costa_ Rica" becomes "costa
        // rica".
        return string.Join(" ", spaced.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
    }
}
