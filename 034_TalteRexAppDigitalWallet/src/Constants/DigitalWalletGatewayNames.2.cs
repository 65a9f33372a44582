/*
 * String constants naming two payment gateways, Stripe and RevenueCat.
 */
namespace TalteRex.App.Digital.Wallet.Constants;

public static class DigitalWalletGatewayNames
{
    public const string Stripe = "Stripe";
    public const string RevenueCat = "RevenueCat";
}
