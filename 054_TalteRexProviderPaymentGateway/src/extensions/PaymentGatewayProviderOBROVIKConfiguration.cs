/*
 * Exposes payment gateway settings, which hold a default plugin key, through an extension on the
 * provider configuration.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.Payment.Gateway.extensions;

public class PaymentGatewayProviderOBROVIKConfiguration
{
    public string DefaultPlugin = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_DEFAULT_PLUGIN";
}

public static class PaymentGatewayProviderOBROVIKConfigurationExtension
{
    /// <summary>
    /// Ignores the receiver and returns a new instance on each call.
    /// </summary>
    public static PaymentGatewayProviderOBROVIKConfiguration PaymentGateway(this ProviderOBROVIKConfiguration ev)
    {
        return new PaymentGatewayProviderOBROVIKConfiguration();
    }
}
