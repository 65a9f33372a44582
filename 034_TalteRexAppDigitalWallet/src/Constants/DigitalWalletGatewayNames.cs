/*
 * Gateway name strings; only Stripe also appears in the error codes and ledger types.
 */
namespace TalteRex.App.Digital.Wallet.Constants;

/// <summary>
/// Names of the payment gateways this app references.
/// </summary>
public static class DigitalWalletGatewayNames
{
    public const string Stripe = "Stripe";
    public const string RevenueCat = "RevenueCat";
}
