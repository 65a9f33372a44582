/*
 * Arithmetic for league groups: which contiguous slice of a board a standing belongs to, which
 * slices it is ranked across when the last slice is too small, and shared-place ranks for a
 * best-first score list.
 */
namespace TalteRex.App.GameStudio.Rules;

/// <summary>
/// How a board's ranks split into small competitive groups. Groups are
/// CONTIGUOUS rank ranges - ranks 1..30 are one group, 31..60 the next - so the
/// group is one division of the entries ahead of the player.
/// </summary>
public static class LeagueMath
{
    /// <summary>The 0-based index of the group a rank falls in.</summary>
    public static int GroupFor(long entriesBefore, int groupSize) =>
        (int)Math.Min(int.MaxValue, Math.Max(0, entriesBefore) / Math.Max(1, groupSize));

    /// <summary>
    /// The groups a standing competes in. While the final group holds fewer
    /// entries than the minimum, it is ranked together with the one before it;
    /// otherwise this is just the one group the standing falls in.
    /// </summary>
    public static int[] RankedWith(int group, int lastGroup, int lastGroupVisible, int minEntries)
    {
        // With lastGroup 3 holding 2 visible entries and a minimum of 5, groups 2 and 3 both
        // compete as [2, 3]. A board with only group 0 is never merged.
        bool lastShort = lastGroup > 0 && lastGroupVisible < minEntries;
        if (lastShort && group == lastGroup)
        {
            return [lastGroup - 1, lastGroup];
        }
        return lastShort && group == lastGroup - 1 ? [group, lastGroup] : [group];
    }

    /// <summary>
    /// Every entry's rank in a score order: equal scores share a place, and the
    /// next place skips past them.
    /// </summary>
    public static List<long> Ranks(IReadOnlyList<decimal> bestFirst)
    {
        var ranks = new List<long>(bestFirst.Count);
        for (int index = 0; index < bestFirst.Count; index++)
        {
            // Scores 90, 80, 80, 70 give ranks 1, 2, 2, 4.
            ranks.Add(index > 0 && bestFirst[index] == bestFirst[index - 1]
                ? ranks[index - 1]
                : index + 1);
        }
        return ranks;
    }
}
