/*
 * The score check every submission goes through: the board's own limits first, then the rule set
 * the game names in its "Rules" setting. A null answer accepts the score; any text rejects it and
 * is stored as the submission's reason.
 */
using System.Globalization;

namespace TalteRex.App.GameStudio.Rules;

/// <summary>One score as the server received it.</summary>
public sealed class ScoreSubmission
{
	public decimal Score { get; init; }
	public Guid RunId { get; init; }
	public Dictionary<string, object> Meta { get; init; } = new(StringComparer.OrdinalIgnoreCase);
	public DateTime ReceivedAt { get; init; }
}

/// <summary>The limits of the board a score is sent to.</summary>
public sealed class BoardRules
{
	public string Code { get; init; } = "";
	public decimal? MaxScore { get; init; }
	public Dictionary<string, object> Rules { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}

public static class ScoreValidator
{
	/// <summary>The rule sets a game may name, by their Name.</summary>
	static readonly Dictionary<string, IGameRules> RuleSets =
		new IGameRules[] { new Tile2048Rules() }.ToDictionary(rules => rules.Name, StringComparer.OrdinalIgnoreCase);

	/// <summary>Null when the score stands, otherwise the reason it is refused.</summary>
	public static string Check(ScoreSubmission submission, BoardRules board, string gameRules)
	{
		if (submission.Score < 0)
			return "Score is negative.";
		if (board.MaxScore is decimal max && submission.Score > max)
			return $"Score is above the board's maximum of {max.ToString(CultureInfo.InvariantCulture)}.";
		// A game that names no rule set is checked against the board's limits alone.
		if (string.IsNullOrWhiteSpace(gameRules))
			return null;
		return RuleSets.TryGetValue(gameRules.Trim(), out var rules)
			? rules.Check(submission, board)
			: $"The game's rule set '{gameRules}' is unknown.";
	}
}
