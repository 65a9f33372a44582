/*
 * Platform name strings; iOS keeps its mixed casing, unlike Web and Android.
 */
namespace TalteRex.App.Digital.Wallet.Constants;

/// <summary>
/// Platform names.
/// </summary>
public static class DigitalWalletPlatforms
{
    public const string Web = "Web";
    public const string Android = "Android";
    public const string iOS = "iOS";
}
