/*
 * Two verdict values as upper-case text, one for each outcome.
 */
namespace TalteRex.App.GameStudio.Constants;

// What a submission's rules check came out as.
public static class Verdicts
{
	public const string Accepted = "ACCEPTED";
	public const string Rejected = "REJECTED";
}
