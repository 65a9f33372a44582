/*
 * The wallet actions whose access is checked against the caller's permissions, reached through
 * DigitalWalletActionAccessPolicyExtension.DigitalWallet(ActionAccessPolicies.Get()). Each field
 * holds the action name that the permission check is made for.
 */
namespace TalteRex.App.Digital.Wallet.Extensions;

public class ActionAccessPolicies
{
    private static readonly ActionAccessPolicies instance = new();

    public static ActionAccessPolicies Get() => instance;
}

public class DigitalWalletActionAccessPolicies
{
    public string OBROVIK_APP_DIGITAL_WALLET_LIST_STORE_CATALOG = "OBROVIK_APP_DIGITAL_WALLET_LIST_STORE_CATALOG";
}

public static class DigitalWalletActionAccessPolicyExtension
{
    public static DigitalWalletActionAccessPolicies DigitalWallet(this ActionAccessPolicies _) => new();
}
