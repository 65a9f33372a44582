/*
 * Two submit policy values as upper-case text, which == compares case-sensitively.
 */
namespace TalteRex.App.GameStudio.Constants;

public static class SubmitPolicies
{
	public const string Best = "BEST";
	public const string Latest = "LATEST";
}
