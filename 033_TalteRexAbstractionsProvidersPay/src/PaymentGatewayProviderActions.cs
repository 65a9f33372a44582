/*
 * Defines the action-name string for each payment gateway operation, plus a PaymentGateway
 * extension on ProviderActions. Every value shares the OBROVIK_PROVIDER_PAYMENT_GATEWAY_ prefix,
 * followed by the operation name in upper snake case. The strings are static fields, so code reads
 * them through the type name.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Payment.Gateway;

public class PaymentGatewayProviderActions
{
    /// <summary>
    /// These are public static fields, not const or readonly, so an assignment anywhere would
    /// change the value for every reader in the process.
    /// </summary>
    public static string CreatePayment = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_CREATE_PAYMENT";
    public static string VerifyPayment = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_VERIFY_PAYMENT";
    public static string RefundPayment = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_REFUND_PAYMENT";
    public static string CancelPayment = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_CANCEL_PAYMENT";
    public static string AbandonCheckout = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_ABANDON_CHECKOUT";
    public static string GetPayment = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_GET_PAYMENT";
    public static string GetProducts = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_GET_PRODUCTS";
    public static string GetProduct = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_GET_PRODUCT";
    public static string GetPrices = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_GET_PRICES";
    public static string CreateProduct = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_CREATE_PRODUCT";
    public static string UpdateProduct = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_UPDATE_PRODUCT";
    public static string DeleteProduct = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_DELETE_PRODUCT";
    public static string GetHistory = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_GET_HISTORY";
    /// <summary>
    /// This action and the next belong to the two optional plugin calls. The billing portal action
    /// is named CreateBillingPortal, while the plugin method is CreateBillingPortalSession.
    /// </summary>
    public static string ChargeSavedPaymentMethod = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_CHARGE_SAVED_PAYMENT_METHOD";
    public static string CreateBillingPortal = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_CREATE_BILLING_PORTAL";
}

public static class PaymentGatewayProviderActionsExtension
{
    /// <summary>
    /// The returned instance carries no state, and C# does not allow static members to be read
    /// through an instance. Callers still reach the strings as
    /// PaymentGatewayProviderActions.CreatePayment and so on.
    /// </summary>
    public static PaymentGatewayProviderActions PaymentGateway(this ProviderActions ev) => new();
}
