/*
 * Declares the payment gateway constants class, which has no members.
 */
namespace TalteRex.Abstractions.Providers.Payment.Gateway;
public class PaymentGatewayProviderConstants
{
}
