/*
 * Names of the game settings the services read by a constant.
 */
namespace TalteRex.App.GameStudio.Constants;

public static class GsSettings
{
	public const string RequestsPerMinutePerGame = "RequestsPerMinutePerGame";
}
