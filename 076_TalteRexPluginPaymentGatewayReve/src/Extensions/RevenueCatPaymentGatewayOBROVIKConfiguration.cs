/*
 * The configuration key names the RevenueCat plugin reads and writes, reached through
 * OBROVIKConfiguration.Get().RevenueCatPaymentGateway(). The fields hold key names, not values.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Payment.Gateway.RevenueCat.Extensions;

public class RevenueCatPaymentGatewayOBROVIKConfiguration
{
    public string AppleSdkKey = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_APPLE_SDK_KEY";
    public string GoogleSdkKey = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_GOOGLE_SDK_KEY";
    public string SecretApiKey = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_SECRET_API_KEY";
    public string WebhookAuthHeader = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_WEBHOOK_AUTH_HEADER";
    public string ProjectId = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_PROJECT_ID";
}

public static class RevenueCatPaymentGatewayOBROVIKConfigurationExtension
{
    public static RevenueCatPaymentGatewayOBROVIKConfiguration RevenueCatPaymentGateway(this OBROVIKConfiguration configuration) => new();
}
