namespace TalteRex.App.Digital.Wallet.Constants;

/// <summary>
/// <c>Hook_Location</c> values for <c>OBROVIK_APP_DIGITAL_WALLET_GIFTS</c> rows.
/// </summary>
public static class DigitalWalletGiftHooks
{
    /// <summary>User sign-up.</summary>
    public const string UserSignup = "HOOK_USER_SIGNUP";

    /// <summary>Completed purchase.</summary>
    public const string Purchase = "HOOK_PURCHASE";
}
