/*
 * Request data for taking credits from one user, with wallet and credit type given by id or by
 * code, plus idempotency and reference fields.
 */
namespace TalteRex.App.Digital.Wallet.Models;

public class DeductCreditsModel
{
    public Guid UserId { get; set; }
    public decimal Amount { get; set; }
    public Guid? Wallet { get; set; }
    public string? WalletCode { get; set; }
    public Guid? CreditType { get; set; }
    public string? CreditTypeCode { get; set; }

    /// <summary>
    /// Used when the caller sets no type.
    /// </summary>
    public string TransactionType { get; set; } = "Course_Unlock";

    public string IdempotencyKey { get; set; } = "";
    public string? ExternalReferenceId { get; set; }
}
