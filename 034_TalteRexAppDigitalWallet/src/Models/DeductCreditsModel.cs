/*
 * Request for debiting a wallet. It mirrors the deposit request, but its ledger category defaults
 * to "Course_Unlock". The external reference it carries is stamped on the debit's VOID refund row,
 * so callers should pass it along.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Digital.Wallet.Models;

public class DeductCreditsModel
{
    /// <summary>
    /// Like the deposit request, UserId cannot be null, and an omitted value is Guid.Empty.
    /// </summary>
    public Guid UserId { get; set; }
    public Guid? OrganizationId { get; set; }
    /// <summary>
    /// No sign or minimum is enforced here, and an omitted Amount is 0.
    /// </summary>
    public decimal Amount { get; set; }
    /// <summary>Which wallet the debit comes out of; null defaults to the primary wallet.</summary>
    public Guid? Wallet { get; set; }
    /// <summary>Wallet code alternative to <see cref="Wallet"/>.</summary>
    public string? WalletCode { get; set; }
    /// <summary>Credit type to debit; null defaults to the primary OBROVIK_CREDIT type.</summary>
    public Guid? CreditType { get; set; }
    /// <summary>Credit-type code alternative to <see cref="CreditType"/>.</summary>
    public string? CreditTypeCode { get; set; }
    /// <summary>Ledger category for this debit; defaults to "Course_Unlock" — override for other spend kinds.</summary>
    public string? TransactionType { get; set; } = "Course_Unlock";
    /// <summary>Optional idempotency key (no SP column yet — reserved); used by callers to avoid double-charging.</summary>
    public string IdempotencyKey { get; set; } = "";
    /// <summary>Optional external reference (e.g. a course/product id) stamped on the debit's VOID refund row.
    /// The refund SP's (reference_id, reason, organization_id, process_type='VOID') is the ONLY durable record
    /// that the user was deducted — callers MUST forward this so Stripe webhook HookRefund->user_refund can
    /// rebuild the user's view and its reversal can reach the org ledger (the course reference lives nowhere else).</summary>
    public string? ExternalReferenceId { get; set; }
}
