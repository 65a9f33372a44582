/*
 * String constants naming two gift hooks, user signup and purchase.
 */
namespace TalteRex.App.Digital.Wallet.Constants;

public static class DigitalWalletGiftHooks
{
    public const string UserSignup = "HOOK_USER_SIGNUP";
    public const string Purchase = "HOOK_PURCHASE";
}
