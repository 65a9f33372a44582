/*
 * Input for the sign-up gift hook. It carries the user, the wallet code and the credit amount from
 * the gift row, plus the hook name and previous result filled in by the runtime. UserId is a
 * non-nullable Guid.
 */
namespace TalteRex.App.Digital.Wallet.Models;

public class UserSignupGiftModel
{
    // Passed from PostHookData JSON (self-spread first: signup response has user_id at root)
    public Guid UserId { get; set; }

    // Wallet code from OBROVIK_APP_DIGITAL_WALLET_GIFTS.wallet_code — Signup_Gift trigger only
    public string WalletCode { get; set; }

    // Amount from OBROVIK_APP_DIGITAL_WALLET_GIFTS.credit_amount — must be > 0
    public decimal Amount { get; set; }

    // Set by OBROVIK runtime before the hook executes
    public string? HookName { get; set; }
    public object? PreviousResult { get; set; }
}
