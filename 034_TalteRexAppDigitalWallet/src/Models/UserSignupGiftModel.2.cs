/*
 * Carries a user, a wallet code and a credit amount for a signup gift, along with the hook name
 * and the previous result.
 */
namespace TalteRex.App.Digital.Wallet.Models;

public class UserSignupGiftModel
{
    public Guid UserId { get; set; }
    public string? WalletCode { get; set; }
    public decimal Amount { get; set; }

    public string? HookName { get; set; }
    public object? PreviousResult { get; set; }
}
