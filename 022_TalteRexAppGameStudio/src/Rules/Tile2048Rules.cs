/*
 * The rule set of a 2048 game: the score is the sum of every merge, so the best tile a run reached
 * bounds the score it can have earned from below and from above.
 */
namespace TalteRex.App.GameStudio.Rules;

public sealed class Tile2048Rules : IGameRules
{
	/// <summary>The cells of a 4x4 board.</summary>
	const int Cells = 16;

	public string Name => "2048";

	public string Check(ScoreSubmission submission, BoardRules board)
	{
		if (submission.Score != decimal.Truncate(submission.Score))
			return "A 2048 score is a whole number.";
		var power = TilePower.Best(submission.Meta);
		if (power is null)
			return "The run's BestTile is missing.";
		if (power < 1)
			return "The run's BestTile is not a tile.";
		// Building a tile 2^p from spawned 4s scores (p - 2) * 2^p at the least; no board holds
		// more than 16 tiles each built from 2s, (p - 1) * 2^p apiece.
		var tile = Math.Pow(2, power.Value);
		var score = (double)submission.Score;
		if (score < Math.Max(0, power.Value - 2) * tile)
			return $"A score of {GsJsonText(submission.Score)} cannot reach tile {TilePower.MilestoneName(power.Value)}.";
		if (score > Cells * Math.Max(0, power.Value - 1) * tile)
			return $"A score of {GsJsonText(submission.Score)} is impossible with best tile {TilePower.MilestoneName(power.Value)}.";
		return null;
	}

	static string GsJsonText(decimal score) => Helpers.GsJson.ScoreText(score);
}
