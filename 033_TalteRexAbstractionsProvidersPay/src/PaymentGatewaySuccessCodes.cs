/*
 * Builds the SuccessCode objects that payment gateway operations report on success. Each one pairs
 * a short Code with a Message key carrying the OBROVIK_PROVIDER_PAYMENT_GATEWAY_ prefix, and has Type
 * set to "Success". None sets AdditionalSuccessInformation. These are instance field initializers,
 * and the extension constructs a new holder on every call, so each call gets its own SuccessCode
 * objects.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Payment.Gateway;

public class PaymentGatewaySuccessCodes
{
    public SuccessCode PAYMENT_CREATED = new SuccessCode()
    {
        Code = "PAYMENT_CREATED",
        Message = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_PAYMENT_CREATED",
        AdditionalSuccessInformation = null,
        Type = "Success"
    };

    public SuccessCode PAYMENT_VERIFIED = new SuccessCode()
    {
        Code = "PAYMENT_VERIFIED",
        Message = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_PAYMENT_VERIFIED",
        AdditionalSuccessInformation = null,
        Type = "Success"
    };

    public SuccessCode PAYMENT_REFUNDED = new SuccessCode()
    {
        Code = "PAYMENT_REFUNDED",
        Message = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_PAYMENT_REFUNDED",
        AdditionalSuccessInformation = null,
        Type = "Success"
    };

    public SuccessCode PAYMENT_CANCELLED = new SuccessCode()
    {
        Code = "PAYMENT_CANCELLED",
        Message = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_PAYMENT_CANCELLED",
        AdditionalSuccessInformation = null,
        Type = "Success"
    };

    /// <summary>
    /// PAYMENT_FOUND pairs with looking up a single payment, as GetPayment does.
    /// </summary>
    public SuccessCode PAYMENT_FOUND = new SuccessCode()
    {
        Code = "PAYMENT_FOUND",
        Message = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_PAYMENT_FOUND",
        AdditionalSuccessInformation = null,
        Type = "Success"
    };

    /// <summary>
    /// This is the only code here for an operation that has no action name in
    /// PaymentGatewayProviderActions: HandleWebhook.
    /// </summary>
    public SuccessCode WEBHOOK_HANDLED = new SuccessCode()
    {
        Code = "WEBHOOK_HANDLED",
        Message = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_WEBHOOK_HANDLED",
        AdditionalSuccessInformation = null,
        Type = "Success"
    };

    /// <summary>
    /// PAYMENT_HISTORY_FETCHED pairs with GetHistory, which the plugin contract keys by user and
    /// optional store.
    /// </summary>
    public SuccessCode PAYMENT_HISTORY_FETCHED = new SuccessCode()
    {
        Code = "PAYMENT_HISTORY_FETCHED",
        Message = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_PAYMENT_HISTORY_FETCHED",
        AdditionalSuccessInformation = null,
        Type = "Success"
    };
}

public static class PaymentGatewaySuccessCodeExtension
{
    /// <summary>
    /// A fresh holder per call means that if a caller changes one returned SuccessCode, later calls
    /// still see the initial values above.
    /// </summary>
    public static PaymentGatewaySuccessCodes PaymentGateway(this SuccessCodes sc) => new();
}
