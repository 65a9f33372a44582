/*
 * Reads league definitions from a game's settings and answers two per-league questions: which tier
 * a point total sits in, and what a finishing place in a group earns. FromSettings normalises each
 * entry: it lowercases code and board, sorts tiers by points, clamps the group size and filters
 * the place tables. It drops entries that could not place a new player. TierFor, PointsFor and
 * GemsFor rely on that normal form, especially on Tiers being sorted with a line at zero. View
 * turns a league back into a plain map with text keys.
 */
using System.Globalization;
using TalteRex.App.GameStudio.Helpers;

namespace TalteRex.App.GameStudio.Rules;

/// <summary>
/// One season tier: the league standing a player holds from this many league
/// points up, until the next tier's line.
/// </summary>
public sealed class LeagueTier
{
    /// <summary>The name shown for the tier.</summary>
    public string Name { get; init; } = "";

    /// <summary>The league points needed to hold this standing and above.</summary>
    public int Points { get; init; }
}

/// <summary>
/// One competitive board's league: the groups its ranks split into, its
/// tiers, and what the places in a group are worth. Read from the game's
/// Leagues settings.
/// </summary>
public sealed class LeagueConfig
{
    /// <summary>The most entries one group may hold; a configured group size
    /// is clamped to it.</summary>
    public const int MaxGroupSize = 100;

    /// <summary>
    /// The leagues configured in the settings. An entry without a code, a
    /// board, or a tier starting at zero is skipped.
    /// </summary>
    public static List<LeagueConfig> FromSettings(Dictionary<string, object> settings)
    {
        var leagues = new List<LeagueConfig>();
        // Anything other than a list under Leagues, including a missing key, gives an empty result
        // rather than an error.
        if (GsJson.Get(settings, "Leagues") is not IEnumerable<object> entries)
        {
            return leagues;
        }
        foreach (var entry in entries.Select(GsJson.Map))
        {
            // Code and board are trimmed and lowercased, so " Weekly" and "weekly" give the same
            // code.
            string code = (GsJson.ToText(GsJson.Get(entry, "Code")) ?? "").Trim().ToLowerInvariant();
            string board = (GsJson.ToText(GsJson.Get(entry, "Board")) ?? "").Trim().ToLowerInvariant();
            // Negative tier points are raised to 0 and tiers are ordered by points. An entry that
            // lists its tiers out of order still qualifies when any tier starts at 0.
            var tiers = (GsJson.Get(entry, "Tiers") as IEnumerable<object> ?? [])
                .Select(GsJson.Map)
                .Select(t => new LeagueTier
                {
                    Name = GsJson.ToText(GsJson.Get(t, "Name")) ?? "",
                    Points = Math.Max(0, GsJson.ToInt(GsJson.Get(t, "Points"), 0))
                })
                .OrderBy(t => t.Points)
                .ToList();
            // A league with no band starting at zero would leave a brand-new
            // player unplaceable, so it is not honoured at all.
            if (code.Length > 0 && board.Length > 0 && tiers.Count > 0 && tiers[0].Points == 0)
            {
                // GroupSize defaults to 30 and is clamped to 2..100. MinEntries defaults to 5 with
                // a floor of 1, and a missing Name uses the code. A missing or non-list Look gives
                // Avatar and Frame, but a list of only blank items gives an empty list.
                leagues.Add(new LeagueConfig
                {
                    Code = code,
                    Name = GsJson.ToText(GsJson.Get(entry, "Name")) ?? code,
                    Board = board,
                    GroupSize = Math.Clamp(GsJson.ToInt(GsJson.Get(entry, "GroupSize"), 30), 2, MaxGroupSize),
                    MinEntries = Math.Max(1, GsJson.ToInt(GsJson.Get(entry, "MinEntries"), 5)),
                    Tiers = tiers,
                    PlacePoints = Places(GsJson.Get(entry, "PlacePoints")),
                    PlaceGems = Places(GsJson.Get(entry, "PlaceGems")),
                    Look = (GsJson.Get(entry, "Look") as IEnumerable<object>)?
                               .Select(GsJson.ToText).Where(s => !string.IsNullOrWhiteSpace(s))
                               .Select(s => s!).ToList()
                           ?? ["Avatar", "Frame"]
                });
            }
        }
        return leagues;
    }

    /// <summary>
    /// Keeps only keys made of plain digits (NumberStyles.None refuses signs and spaces) that name
    /// place 1 or above, with a positive value. For example {"1": 50, "0": 9, "x": 5, "2": -3}
    /// keeps only 1 -&gt; 50. Keys such as "1" and "01" parse to the same place, and ToDictionary
    /// throws on such a repeat.
    /// </summary>
    private static Dictionary<int, int> Places(object? raw) =>
        GsJson.Map(raw)
            .Select(p => (Place: int.TryParse(p.Key, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0,
                GsJson.ToInt(p.Value, 0)))
            .Where(p => p.Place >= 1 && p.Item2 > 0)
            .ToDictionary(p => p.Place, p => p.Item2);

    /// <summary>The board this league reads.</summary>
    public string Board { get; init; } = "";

    /// <summary>The most entries one group contains before the next begins.</summary>
    public int GroupSize { get; init; } = 30;

    /// <summary>The fewest entries a group must hold for its places to earn
    /// league points or gems.</summary>
    public int MinEntries { get; init; } = 5;

    /// <summary>The season's tiers, each from its own score to just under the next.</summary>
    public List<LeagueTier> Tiers { get; init; } = [];

    /// <summary>League points per finishing place in a group (1 = first).</summary>
    public Dictionary<int, int> PlacePoints { get; init; } = [];

    /// <summary>Season gems per finishing place in a group (1 = first).</summary>
    public Dictionary<int, int> PlaceGems { get; init; } = [];

    /// <summary>The standard code.</summary>
    public string Code { get; init; } = "";

    /// <summary>The display name.</summary>
    public string Name { get; init; } = "";

    /// <summary>The avatar-cosmetic kinds this league may display.</summary>
    public List<string> Look { get; init; } = ["Avatar", "Frame"];

    /// <summary>The index of the tier a score falls in (0 = lowest).</summary>
    public int TierFor(int points)
    {
        int tier = 0;
        for (int index = 0; index < Tiers.Count; index++)
        {
            if (points >= Tiers[index].Points)
            {
                tier = index;
            }
        }
        return tier;
    }

    /// <summary>The league points a rank earns for the group it finished in.</summary>
    public int PointsFor(long rank, int groupTotal) =>
        groupTotal < MinEntries || rank < 1 || rank > int.MaxValue ? 0 : PlacePoints.GetValueOrDefault((int)rank);

    /// <summary>The season gems a rank earns for the group it finished in.</summary>
    public int GemsFor(long rank, int groupTotal) =>
        groupTotal < MinEntries || rank < 1 || rank > int.MaxValue ? 0 : PlaceGems.GetValueOrDefault((int)rank);

    /// <summary>The league as a plain map; place keys are written as text.</summary>
    public Dictionary<string, object?> View() => new()
    {
        ["Code"] = Code, ["Name"] = Name, ["Board"] = Board, ["GroupSize"] = GroupSize,
        ["MinEntries"] = MinEntries,
        ["Tiers"] = Tiers.Select(t => (object?)new Dictionary<string, object?>
            { ["Name"] = t.Name, ["Points"] = t.Points }).ToList(),
        ["PlacePoints"] = PlacePoints.ToDictionary(p => p.Key.ToString(CultureInfo.InvariantCulture), p => (object?)p.Value),
        ["PlaceGems"] = PlaceGems.ToDictionary(p => p.Key.ToString(CultureInfo.InvariantCulture), p => (object?)p.Value)
    };
}
