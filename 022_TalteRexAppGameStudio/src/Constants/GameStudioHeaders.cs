/*
 * Names of the HTTP headers carrying a client key, a device token and a client address.
 */
namespace TalteRex.App.GameStudio.Constants;

public static class GameStudioHeaders
{
	public const string ClientKey		= "X-Client-Key";
	public const string DeviceToken		= "X-Device-Token";

	public const string LauncherClientIp = "X-OBROVIK-Client-IP";
}
