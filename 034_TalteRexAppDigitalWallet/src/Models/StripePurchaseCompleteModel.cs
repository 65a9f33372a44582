/*
 * Input for the purchase-completion hook. Besides the raw request body and signature header from
 * the signup controller, it holds the hook name and previous result, which are set by the runtime
 * rather than the caller.
 */
namespace TalteRex.App.Digital.Wallet.Models;

public class StripePurchaseCompleteModel
{
    // Set by OBROVIK runtime before the hook executes
    public object? PreviousResult { get; set; }

    // Set by Apps.cs before calling this action (not in JSON body)
    public string? HookName { get; set; }

    // Raw body forwarded from SignupController
    public string? Payload { get; set; }

    // Stripe-Signature header forwarded from SignupController (for idempotency key)
    public string? Signature { get; set; }
}
