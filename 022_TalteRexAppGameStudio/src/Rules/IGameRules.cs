/*
 * The contract a score rule implements: a name, plus a check of one submission against a board's
 * rules.
 */
namespace TalteRex.App.GameStudio.Rules;

public interface IGameRules
{
	string Name { get; }

	// Returns null when the submission satisfies the rule, otherwise a human-readable reason.
	string Check(ScoreSubmission submission, BoardRules board);
}
