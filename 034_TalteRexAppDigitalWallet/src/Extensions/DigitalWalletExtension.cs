/*
 * Names shared by the gateway-mapping and store-catalog actions: the mapping collection, the
 * payment gateways a wallet item may be sold through, and which of them are platform stores.
 */
namespace TalteRex.App.Digital.Wallet.Extensions;

public static class DigitalWalletExtension
{
    public const string WalletItemPaymentGatewaysCollection = "OBROVIK_APP_DIGITAL_WALLET_WALLET_ITEM_PAYMENT_GATEWAYS";

    /// <summary>The gateway names a mapping may carry, in their stored spelling.</summary>
    public static readonly IReadOnlyList<string> KnownPaymentGateways = ["Stripe", "GooglePlayBilling", "RevenueCat"];

    /// <summary>Gateways that sell through a device's app store rather than on the web.</summary>
    private static readonly IReadOnlyList<string> PlatformStoreGateways = ["GooglePlayBilling", "RevenueCat"];

    public static bool IsKnownPaymentGateway(string? gatewayName) =>
        KnownPaymentGateways.Contains(gatewayName ?? "", StringComparer.Ordinal);

    public static bool IsPlatformStoreGateway(string? gatewayName) =>
        PlatformStoreGateways.Contains(gatewayName ?? "", StringComparer.OrdinalIgnoreCase);
}
