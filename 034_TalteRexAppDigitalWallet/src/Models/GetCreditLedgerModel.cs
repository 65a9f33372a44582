/*
 * Request for reading ledger entries. It is filtered like the balance request by owner, wallet and
 * credit type, each as Guid or code, and carries optional SelectSettings for the query.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Digital.Wallet.Models;

public class GetCreditLedgerModel
{
    public Guid? UserId { get; set; }
    public Guid? OrganizationId { get; set; }
    /// <summary>The wallet to read; null defaults to the deployment's primary wallet.</summary>
    public Guid? Wallet { get; set; }
    /// <summary>Wallet code; alternative to <see cref="Wallet"/>.</summary>
    public string? WalletCode { get; set; }

    /// <summary>The credit type to read; null returns the ledger across every credit type.</summary>
    public Guid? CreditType { get; set; }
    /// <summary>Credit-type code (e.g. "OBROVIK_CREDIT"); alternative to <see cref="CreditType"/>.</summary>
    public string? CreditTypeCode { get; set; }

    public SelectSettings? SelectSettings { get; set; }
}
