/*
 * Gathers the fixed strings and numbers the services share: table names built on one prefix, the
 * order tables are installed and removed in, the column names whose values are stored as JSON
 * text, the board reset periods and the default limits and sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalteRex.App.GameStudio.Constants;

// The names of every table the app keeps.
public static class GameStudioCollections
{
	/// <summary>
	/// Each table name is this prefix plus its own suffix, so Games is
	/// OBROVIK_APP_GAME_STUDIO_GAMES; changing the prefix renames every table at once.
	/// </summary>
	const string Prefix = "OBROVIK_APP_GAME_STUDIO_";

	public const string Games				= Prefix + "GAMES";
	public const string ClientKeys			= Prefix + "CLIENT_KEYS";
	public const string Leaderboards		= Prefix + "LEADERBOARDS";
	public const string Announcements		= Prefix + "ANNOUNCEMENTS";
	public const string Reports				= Prefix + "REPORTS";
	public const string EconomyGrants		= Prefix + "ECONOMY_GRANTS";
	public const string DailyStats			= Prefix + "DAILY_STATS";
	public const string AuditLog			= Prefix + "AUDIT_LOG";
	public const string PeriodResults		= Prefix + "PERIOD_RESULTS";
	public const string LeaguePeriods		= Prefix + "LEAGUE_PERIODS";
	public const string ReleaseChecks		= Prefix + "RELEASE_CHECKS";
	/// <summary>
	/// This value has no prefix and is left out of InstallOrder and DefinitionFiles, unlike the
	/// table names around it.
	/// </summary>
	public const string ReleaseCardStep		= "card";
	public const string Players				= Prefix + "PLAYERS";
	public const string Devices				= Prefix + "DEVICES";
	public const string Scores				= Prefix + "SCORES";
	public const string Submissions			= Prefix + "SUBMISSIONS";
	public const string Profiles			= Prefix + "PROFILES";
	public const string Saves				= Prefix + "SAVES";
	public const string SaveHistory			= Prefix + "SAVE_HISTORY";
	public const string EconomyEvents		= Prefix + "ECONOMY_EVENTS";
	public const string Friendships			= Prefix + "FRIENDSHIPS";
	public const string Blocks				= Prefix + "BLOCKS";
	public const string Activity			= Prefix + "ACTIVITY";
	public const string LeagueStandings		= Prefix + "LEAGUE_STANDINGS";
	public const string LeagueEntries		= Prefix + "LEAGUE_ENTRIES";

	// Order the installer walks these in; uninstalling walks the reverse.
	public static readonly string[] InstallOrder =
	{
		Games,
		ClientKeys,
		Leaderboards,
		Announcements,
		Reports,
		EconomyGrants,
		DailyStats,
		AuditLog,
		PeriodResults,
		LeaguePeriods,
		ReleaseChecks,
		Players,
		Devices,
		Scores,
		Submissions,
		Profiles,
		Saves,
		SaveHistory,
		EconomyEvents,
		Friendships,
		Blocks,
		Activity,
		LeagueStandings,
		LeagueEntries
	};

	public static IEnumerable<string> UninstallOrder => InstallOrder.Reverse();

	// The file name each entry above is published under, in install order.
	public static IEnumerable<string> DefinitionFiles => InstallOrder.Select(name => name + ".json");

	// Columns holding JSON, keyed by the exact column name each collection's definition declares.
	public static readonly HashSet<string> JsonColumns = new(StringComparer.Ordinal)
	{
		"Platforms", "PowerupWalletCodes", "Settings", "Rules", "PerBoard", "Before", "After",
		"Meta", "Avatar", "Badges", "ShowBests", "Blob", "Summary", "Payload", "Winners",
		"Look", "Verification", "Card"
	};
}

// The periods a board's scores reset under.
public static class BoardPeriods
{
	public const string AllTime	= "ALL_TIME";
	public const string Daily	= "DAILY";
	public const string Weekly	= "WEEKLY";
	public const string Monthly	= "MONTHLY";

	/// <summary>
	/// Lets a caller check an incoming period against the four known values.
	/// </summary>
	public static readonly string[] All = { AllTime, Daily, Weekly, Monthly };
}

/// <summary>
/// Default limits and sizes. The names give each number's unit: per minute, per hour, per day, or
/// bytes.
/// </summary>
public static class GameStudioDefaults
{
	/// <summary>
	/// The per-address limit is twice the per-device one: 120 against 60 requests a minute.
	/// </summary>
	public const int RequestsPerMinutePerAddress = 120;
	public const int RequestsPerMinutePerDevice	 = 60;
	/// <summary>
	/// One game client key serves every device of the game: 100 devices at their full rate.
	/// </summary>
	public const int DefaultRequestsPerMinutePerGame = 6000;
	public const int RegistrationsPerHourPerAddress	= 20;
	public const int SubmissionsPerHourPerPlayer	= 240;
	public const int RenamesPerDay					= 5;

	public const int NameMinLength								= 3;
	public const int NameMaxLength								= 16;

	/// <summary>
	/// TopDefault of 25 lies within TopMax of 100.
	/// </summary>
	public const int TopMax										= 100;
	public const int TopDefault									= 25;
	public const int AroundMax									= 10;
	public const int BatchMax									= 20;

	public const int MetaMaxBytes								=  2048;
	/// <summary>
	/// 256 * 1024 is 262144 bytes, 128 times MetaMaxBytes.
	/// </summary>
	public const int SaveMaxBytes								= 256 * 1024;
	public const int SaveHistoryKept							= 5;
	public const string DefaultSlot								= "main";

	/// <summary>
	/// Held as a TimeSpan, so it can be added to a DateTime without converting units.
	/// </summary>
	public static readonly TimeSpan LookupCacheTtl				= TimeSpan.FromSeconds(30);
}
