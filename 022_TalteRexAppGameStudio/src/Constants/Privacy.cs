/*
 * Three visibility values, kept as upper-case string constants.
 */
namespace TalteRex.App.GameStudio.Constants;

public static class Privacy
{
	public const string Everyone = "EVERYONE";
	public const string FriendCode = "FRIEND_CODE";
	public const string Hidden = "HIDDEN";
}
