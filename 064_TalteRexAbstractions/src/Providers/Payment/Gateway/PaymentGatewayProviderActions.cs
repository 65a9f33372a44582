/*
 * Names the payment gateway actions for payments, checkout, products, prices and history as
 * strings. Unlike the fields of the other action classes, these are static, so they are read
 * through the type, as in PaymentGatewayProviderActions.CreatePayment. The instance that the
 * PaymentGateway extension returns cannot reach them, because C# does not allow static members to
 * be accessed through an instance.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Payment.Gateway;
public class PaymentGatewayProviderActions {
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
}

/// <summary>
/// Returns a new instance on each call and never reads the receiver.
/// </summary>
public static class PaymentGatewayProviderActionsExtension {
    public static PaymentGatewayProviderActions PaymentGateway(this ProviderActions ev) => new();
}
