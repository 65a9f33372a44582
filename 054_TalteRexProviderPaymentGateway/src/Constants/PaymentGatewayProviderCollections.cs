/*
 * Holds the constant collection name used for payment gateway provider users.
 */
namespace TalteRex.Provider.Payment.Gateway.Constants;

public class PaymentGatewayProviderCollections
{
    public const string Users = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_USERS";
}
