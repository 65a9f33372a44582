/*
 * Carries a hook call's raw payload and signature text, along with the hook name and the previous
 * result.
 */
namespace TalteRex.App.Digital.Wallet.Models;

public class StripePurchaseCompleteModel
{
    public object? PreviousResult { get; set; }
    public string? HookName { get; set; }
    public string Payload { get; set; } = null!;
    public string Signature { get; set; } = null!;
}
