/*
 * Prices a power-of-two tile in gems from a level pack's settings, and falls back to a built-in
 * ladder for parts the settings leave out. MilestoneReward turns a tile value into its power and
 * passes it to MilestoneRewardForPower. That method takes a base value from the Milestones table
 * or extends the ladder past the top tile, then scales it by difficulty and rounds up.
 */
using System.Globalization;
using TalteRex.App.GameStudio.Helpers;

namespace TalteRex.App.GameStudio.Rules;

/// <summary>
/// The gem value of a power-of-two tile on a level pack's 2048 ladder. Low
/// tiles give nothing, then: 512->3, 1024->5, 2048->8, 4096->15, 8192->25,
/// then a fixed step per tile above the top, up to a cap. The base value is
/// multiplied by the difficulty's multiplier.
/// </summary>
public static class EconomyLadder
{
    /// <summary>The smallest tile with a price.</summary>
    public static int FirstPower(Dictionary<string, object> settings) =>
        (int)(TilePower.OfValue((long)(GsJson.ToDecimal(GsJson.Get(settings, "MilestoneBase")) ?? 512)) ?? 9);

    /// <summary>The gem value of a tile by its power (2^power). The ladder
    /// grows by <c>step</c> per tile above the named top, up to <c>max</c>.</summary>
    public static int MilestoneRewardForPower(Dictionary<string, object> settings, int power, int difficulty)
    {
        // FirstPower falls back to 9 when MilestoneBase yields no power, so by default tiles under
        // 512 pay 0.
        if (power < FirstPower(settings))
        {
            return 0;
        }
        var table = GsJson.Map(GsJson.Get(settings, "Milestones"));
        // Only an empty or missing map is replaced. A partial map is kept as it is, so a map
        // without "1024" prices power 10 at the top tile's value, because above is 0.
        if (table.Count == 0)
        {
            table = new(StringComparer.OrdinalIgnoreCase)
            {
                ["512"] = 3, ["1024"] = 5, ["2048"] = 8, ["4096"] = 15, ["8192"] = 25
            };
        }
        long top = (long)(GsJson.ToDecimal(GsJson.Get(settings, "MilestoneTop")) ?? 8192);
        int topPower = (int?)TilePower.OfValue(top) ?? 13;
        decimal baseValue;
        // The power <= 62 guard keeps 1L << power a positive long. Keys are tile values written as
        // invariant text, so power 11 looks up "2048".
        if (power <= 62 && GsJson.ToDecimal(GsJson.Get(table,
                (1L << power).ToString(CultureInfo.InvariantCulture))) is { } named)
        {
            baseValue = named;
        }
        else
        {
            int above = Math.Max(power - topPower, 0);
            decimal onTop = GsJson.ToDecimal(GsJson.Get(table,
                top.ToString(CultureInfo.InvariantCulture))) ?? 25;
            decimal step = GsJson.ToDecimal(GsJson.Get(settings, "MilestoneStep")) ?? 10;
            decimal max = GsJson.ToDecimal(GsJson.Get(settings, "MilestoneMax")) ?? 100;
            // With the defaults, power 15 is not named and above = 15 - 13 = 2, so the value is 25
            // + 10 * 2 = 45, under the cap of 100.
            baseValue = Math.Min(onTop + step * above, max);
        }
        decimal multiplier = GsJson.ToDecimal(GsJson.Get(GsJson.Map(GsJson.Get(settings, "DifficultyMultiplier")),
            difficulty.ToString(CultureInfo.InvariantCulture)))
                             ?? (difficulty == 0 ? 0.5m : difficulty == 2 ? 1.75m : 1m);
        // A DifficultyMultiplier entry keyed by the difficulty as text wins over the 0.5/1.75/1
        // fallback. The product is rounded up and floored at 1, so 512 at difficulty 0 gives 3 *
        // 0.5 = 1.5, which becomes 2.
        return Math.Max((int)Math.Ceiling(baseValue * multiplier), 1);
    }

    /// <summary>The milestone gems for a tile: the ladder value from the
    /// settings, times the difficulty multiplier. Tiles below the first priced
    /// power, and values that are not a tile, give nothing.</summary>
    public static int MilestoneReward(Dictionary<string, object> settings, long tile, int difficulty) =>
        TilePower.OfValue(tile) is { } power ? MilestoneRewardForPower(settings, power, difficulty) : 0;
}
