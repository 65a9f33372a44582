/*
 * The release checklist's step ids: which steps the console checks for itself and with which
 * verifier, and which store platform a step belongs to. Step ids are upper-case; any other
 * upper-case id is a step the staff mark by hand.
 */
using System.Text.RegularExpressions;

namespace TalteRex.App.GameStudio.Rules;

public static class ReleaseVerifiers
{
	/// <summary>The verifier that checks each verifiable step.</summary>
	public static readonly IReadOnlyDictionary<string, string> ByStep = new Dictionary<string, string>(StringComparer.Ordinal)
	{
		["PACKAGE_ID"] = "PACKAGE_ID",
		["BUNDLE_ID"] = "BUNDLE_ID",
		["CATALOGUE"] = "CATALOGUE",
		["GOOGLE_KEY"] = "GOOGLE_KEY",
		["APPLE_KEY"] = "APPLE_KEY",
		["SERVICE_ACCOUNT"] = "SERVICE_ACCOUNT",
		["ADMOB_APP_ID_ANDROID"] = "ADMOB_APP_ID_ANDROID",
		["ADMOB_APP_ID_IOS"] = "ADMOB_APP_ID_IOS",
		["PRIVACY_POLICY"] = "PRIVACY_POLICY",
		["WEBSITE"] = "WEBSITE",
		["SUPPORT_URL"] = "SUPPORT_URL",
		["ANDROID_APP_ADS_TXT"] = "APP_ADS_TXT",
		["IOS_APP_ADS_TXT"] = "APP_ADS_TXT",
		["GAME_STUDIO_CLIENT_KEY"] = "GAME_STUDIO_CLIENT_KEY",
		["PLAY_LISTING"] = "PLAY_LISTING",
		["APP_STORE_LISTING"] = "APP_STORE_LISTING"
	};

	static readonly Regex StepPattern = new("^[A-Z][A-Z0-9_]{1,63}$", RegexOptions.Compiled);

	/// <summary>Upper-case ids only, so the lower-case "card" row is never a step.</summary>
	public static bool IsStepId(string? step) => step is not null && StepPattern.IsMatch(step);

	/// <summary>"IOS" or "ANDROID" for a step of one platform's build, otherwise null.</summary>
	public static string? PlatformOf(string step) =>
		step.StartsWith("IOS_", StringComparison.Ordinal) ? "IOS"
		: step.StartsWith("ANDROID_", StringComparison.Ordinal) ? "ANDROID"
		: null;
}
