/*
 * An empty class with only a public parameterless constructor; it defines no constants.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Payment.Gateway;

public class PaymentGatewayProviderConstants 
{
    public PaymentGatewayProviderConstants()
    {
    }
}
