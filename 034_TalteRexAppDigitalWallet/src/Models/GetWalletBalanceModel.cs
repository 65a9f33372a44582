/*
 * Request for reading a balance. The wallet and the credit type can each be given either by Guid
 * or by code, and the owner by user and/or organization id, all optional at the model level.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Digital.Wallet.Models;

public class GetWalletBalanceModel
{
    public Guid? UserId { get; set; }
    public Guid? OrganizationId { get; set; }
    /// <summary>The wallet to read; null defaults to the deployment's primary wallet.</summary>
    public Guid? Wallet { get; set; }
    /// <summary>Wallet code; alternative to <see cref="Wallet"/>.</summary>
    public string? WalletCode { get; set; }

    /// <summary>The credit type to read; ignored for a wallet-level balance.</summary>
    public Guid? CreditType { get; set; }
    /// <summary>Credit-type code (e.g. "OBROVIK_CREDIT"); alternative to <see cref="CreditType"/>.</summary>
    public string? CreditTypeCode { get; set; }
}
