/*
 * Lists the payment gateway success codes. Each has a short Code, a Message formed by prefixing
 * that code with OBROVIK_PROVIDER_PAYMENT_GATEWAY_, and the Type Success. The PaymentGateway extension
 * on SuccessCodes ignores its receiver and returns a new instance per call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Payment.Gateway;
public class PaymentGatewaySuccessCodes {
    /// <summary>
    /// These fields can be assigned, but each extension call builds a new instance, so a value
    /// assigned on one instance does not carry over to the next call.
    /// </summary>
    public SuccessCode PAYMENT_CREATED = new SuccessCode {
        Code = "PAYMENT_CREATED",
        Message = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_PAYMENT_CREATED",
        Type = "Success"
    };

    public SuccessCode PAYMENT_VERIFIED = new SuccessCode {
        Code = "PAYMENT_VERIFIED",
        Message = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_PAYMENT_VERIFIED",
        Type = "Success"
    };

    public SuccessCode PAYMENT_REFUNDED = new SuccessCode {
        Code = "PAYMENT_REFUNDED",
        Message = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_PAYMENT_REFUNDED",
        Type = "Success"
    };

    public SuccessCode PAYMENT_CANCELLED = new SuccessCode {
        Code = "PAYMENT_CANCELLED",
        Message = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_PAYMENT_CANCELLED",
        Type = "Success"
    };

    public SuccessCode PAYMENT_FOUND = new SuccessCode {
        Code = "PAYMENT_FOUND",
        Message = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_PAYMENT_FOUND",
        Type = "Success"
    };

    public SuccessCode WEBHOOK_HANDLED = new SuccessCode {
        Code = "WEBHOOK_HANDLED",
        Message = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_WEBHOOK_HANDLED",
        Type = "Success"
    };

    public SuccessCode PAYMENT_HISTORY_FETCHED = new SuccessCode {
        Code = "PAYMENT_HISTORY_FETCHED",
        Message = "OBROVIK_PROVIDER_PAYMENT_GATEWAY_PAYMENT_HISTORY_FETCHED",
        Type = "Success"
    };
}

public static class PaymentGatewaySuccessCodeExtension {
    public static PaymentGatewaySuccessCodes PaymentGateway(this SuccessCodes sc){
        return new PaymentGatewaySuccessCodes();
    }
}
