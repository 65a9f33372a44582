/*
 * Declares an empty class named PaymentGatewayProviderConstants in the external auth namespace.
 */
namespace TalteRex.Abstractions.Providers.External.Auth
{
    public class PaymentGatewayProviderConstants
    {
    }
}
