/*
 * String constants naming three client platforms: Web, Android and iOS.
 */
namespace TalteRex.App.Digital.Wallet.Constants;

public static class DigitalWalletPlatforms
{
    public const string Web = "Web";
    public const string Android = "Android";
    public const string iOS = "iOS";
}
