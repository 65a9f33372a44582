/*
 * The RevenueCat plugin's error codes, reached through ErrorCodes.Get().RevenueCatPaymentGateway().
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Payment.Gateway.RevenueCat.Extensions;

/// <summary>
/// Holds eleven ErrorCode values; each Code repeats its field name, and each Message is the prefix
/// OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_ followed by that Code.
/// </summary>
public class RevenueCatPaymentGatewayErrorCodes
{
    /// <summary>
    /// The Type field groups the codes: three Validation, three PaymentGateway, three Configuration
    /// and two Webhook.
    /// </summary>
    public readonly ErrorCode APP_USER_ID_REQUIRED = new()
    {
        Code = "APP_USER_ID_REQUIRED",
        Message = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_APP_USER_ID_REQUIRED",
        Type = "Validation"
    };

    public readonly ErrorCode ENTITLEMENT_ID_REQUIRED = new()
    {
        Code = "ENTITLEMENT_ID_REQUIRED",
        Message = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_ENTITLEMENT_ID_REQUIRED",
        Type = "Validation"
    };

    public readonly ErrorCode PRODUCT_ID_REQUIRED = new()
    {
        Code = "PRODUCT_ID_REQUIRED",
        Message = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_PRODUCT_ID_REQUIRED",
        Type = "Validation"
    };

    public readonly ErrorCode OPERATION_NOT_SUPPORTED = new()
    {
        Code = "OPERATION_NOT_SUPPORTED",
        Message = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_OPERATION_NOT_SUPPORTED",
        Type = "PaymentGateway"
    };

    public readonly ErrorCode REVENUECAT_API_ERROR = new()
    {
        Code = "REVENUECAT_API_ERROR",
        Message = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_REVENUECAT_API_ERROR",
        Type = "PaymentGateway"
    };

    public readonly ErrorCode SUBSCRIBER_NOT_FOUND = new()
    {
        Code = "SUBSCRIBER_NOT_FOUND",
        Message = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_SUBSCRIBER_NOT_FOUND",
        Type = "PaymentGateway"
    };

    public readonly ErrorCode REVENUECAT_SECRET_KEY_MISSING = new()
    {
        Code = "REVENUECAT_SECRET_KEY_MISSING",
        Message = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_REVENUECAT_SECRET_KEY_MISSING",
        Type = "Configuration"
    };

    public readonly ErrorCode REVENUECAT_PROJECT_ID_MISSING = new()
    {
        Code = "REVENUECAT_PROJECT_ID_MISSING",
        Message = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_REVENUECAT_PROJECT_ID_MISSING",
        Type = "Configuration"
    };

    public readonly ErrorCode REVENUECAT_WEBHOOK_SECRET_MISSING = new()
    {
        Code = "REVENUECAT_WEBHOOK_SECRET_MISSING",
        Message = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_REVENUECAT_WEBHOOK_SECRET_MISSING",
        Type = "Configuration"
    };

    public readonly ErrorCode WEBHOOK_EVENT_PAYLOAD_INVALID = new()
    {
        Code = "WEBHOOK_EVENT_PAYLOAD_INVALID",
        Message = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_WEBHOOK_EVENT_PAYLOAD_INVALID",
        Type = "Webhook"
    };

    public readonly ErrorCode WEBHOOK_AUTHORIZATION_INVALID = new()
    {
        Code = "WEBHOOK_AUTHORIZATION_INVALID",
        Message = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_WEBHOOK_AUTHORIZATION_INVALID",
        Type = "Webhook"
    };
}

public static class RevenueCatPaymentGatewayErrorCodeExtension
{
    /// <summary>
    /// A new instance is built on every call, so each ErrorCode object is fresh; the ErrorCodes
    /// receiver only carries the extension method, and none of its state is read.
    /// </summary>
    public static RevenueCatPaymentGatewayErrorCodes RevenueCatPaymentGateway(this ErrorCodes ec) => new();
}
