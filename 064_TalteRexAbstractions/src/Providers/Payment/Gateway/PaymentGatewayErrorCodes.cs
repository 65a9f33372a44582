/*
 * Declares a payment gateway error code class with no members, which the PaymentGateway extension
 * on ErrorCodes returns as a new instance.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Payment.Gateway;
public class PaymentGatewayErrorCodes {
}

public static class PaymentGatewayErrorCodesExtension {
    public static PaymentGatewayErrorCodes PaymentGateway(this ErrorCodes ec){
        return new PaymentGatewayErrorCodes();
    }
}
