/*
 * The RevenueCat plugin's success codes, reached through SuccessCodes.Get().RevenueCatPaymentGateway().
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Payment.Gateway.RevenueCat.Extensions;

/// <summary>
/// Holds six SuccessCode values, all of Type PaymentGateway; each Code repeats its field name, and
/// each Message is the prefix OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_ followed by that Code.
/// </summary>
public class RevenueCatPaymentGatewaySuccessCodes
{
    public readonly SuccessCode PRODUCTS_FETCHED = new()
    {
        Code = "PRODUCTS_FETCHED",
        Message = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_PRODUCTS_FETCHED",
        Type = "PaymentGateway"
    };

    public readonly SuccessCode OFFERINGS_FETCHED = new()
    {
        Code = "OFFERINGS_FETCHED",
        Message = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_OFFERINGS_FETCHED",
        Type = "PaymentGateway"
    };

    public readonly SuccessCode ENTITLEMENTS_FETCHED = new()
    {
        Code = "ENTITLEMENTS_FETCHED",
        Message = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_ENTITLEMENTS_FETCHED",
        Type = "PaymentGateway"
    };

    public readonly SuccessCode SUBSCRIBER_FETCHED = new()
    {
        Code = "SUBSCRIBER_FETCHED",
        Message = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_SUBSCRIBER_FETCHED",
        Type = "PaymentGateway"
    };

    public readonly SuccessCode ENTITLEMENT_GRANTED = new()
    {
        Code = "ENTITLEMENT_GRANTED",
        Message = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_ENTITLEMENT_GRANTED",
        Type = "PaymentGateway"
    };

    public readonly SuccessCode ENTITLEMENT_REVOKED = new()
    {
        Code = "ENTITLEMENT_REVOKED",
        Message = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_ENTITLEMENT_REVOKED",
        Type = "PaymentGateway"
    };
}

public static class RevenueCatPaymentGatewaySuccessCodeExtension
{
    /// <summary>
    /// A new set is created on every call; the SuccessCodes receiver is not read.
    /// </summary>
    public static RevenueCatPaymentGatewaySuccessCodes RevenueCatPaymentGateway(this SuccessCodes sc) => new();
}
