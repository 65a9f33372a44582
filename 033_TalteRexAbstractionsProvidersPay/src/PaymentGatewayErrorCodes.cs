/*
 * Declares an empty error-code holder, reached through a PaymentGateway extension on ErrorCodes
 * that returns a new instance on every call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Payment.Gateway;

public class PaymentGatewayErrorCodes
{
}

public static class PaymentGatewayErrorCodesExtension
{
    public static PaymentGatewayErrorCodes PaymentGateway(this ErrorCodes ec) => new();
}
