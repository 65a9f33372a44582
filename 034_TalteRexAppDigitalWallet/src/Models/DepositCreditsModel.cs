/*
 * Request for crediting a wallet. It names the owner, the amount, the target wallet and the credit
 * type, each of the last two given as Guid or code. It also carries the ledger category, an
 * external payment reference and an idempotency key recorded with the ledger row.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Digital.Wallet.Models;

public class DepositCreditsModel
{
    /// <summary>
    /// UserId is a non-nullable Guid, so an omitted value arrives as Guid.Empty rather than null.
    /// </summary>
    public Guid UserId { get; set; }
    public Guid? OrganizationId { get; set; }
    /// <summary>
    /// The model puts no range on Amount, and an omitted amount is 0.
    /// </summary>
    public decimal Amount { get; set; }
    /// <summary>Which wallet the credits land in; null defaults to the primary wallet.</summary>
    public Guid? Wallet { get; set; }
    /// <summary>Wallet code alternative to <see cref="Wallet"/>.</summary>
    public string? WalletCode { get; set; }
    /// <summary>Credit type to credit; null defaults to the primary OBROVIK_CREDIT type.</summary>
    public Guid? CreditType { get; set; }
    /// <summary>Credit-type code alternative to <see cref="CreditType"/>.</summary>
    public string? CreditTypeCode { get; set; }
    /// <summary>
    /// Ledger category flagging this as a wallet GIFT (e.g. "Signup_Gift", "Referral_Gift") rather than a
    /// paid top-up. Gifts are auto-spent and excluded from a migrated/plan org's aggregate spend ceiling,
    /// so a free sign-up grant can never become permanently frozen. Omit (null) for normal paid credits.
    /// </summary>
    public string? TransactionType { get; set; } = "TopUp";
    /// <summary>Stripe invoice/payment-intent id; recorded on Wallet_Ledger.external_reference_id for traceability.</summary>
    public string? ExternalReferenceId { get; set; }
    /// <summary>
    /// Caller-supplied idempotency key (Stripe event id). When provided, written to Wallet_Ledger.idempotency_key
    /// and guarded by a UNIQUE(wallet, credit_type, idempotency_key) constraint, so the same deposit retried
    /// (webhook re-delivery / reprocess) is a no-op — the balance is credited exactly once. Omit to opt out.
    /// </summary>
    public string IdempotencyKey { get; set; } = "";
}
