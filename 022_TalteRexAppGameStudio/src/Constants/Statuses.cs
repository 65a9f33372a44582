/*
 * Every status value as upper-case text; Hidden has the same text as Privacy.Hidden, so the two
 * compare equal as strings.
 */
namespace TalteRex.App.GameStudio.Constants;

public static class Statuses
{
	public const string Active = "ACTIVE";
	public const string Paused = "PAUSED";
	public const string Archived = "ARCHIVED";
	public const string Retiring = "RETIRING";
	public const string Revoked = "REVOKED";
	public const string Hidden = "HIDDEN";
	public const string Banned = "BANNED";
	public const string Suspended = "SUSPENDED";
}
