/*
 * Filters for reading a balance: an optional user, plus a wallet and credit type each given by id
 * or code.
 */
namespace TalteRex.App.Digital.Wallet.Models;

public class GetWalletBalanceModel
{
    public Guid? UserId { get; set; }

    public Guid? Wallet { get; set; }
    public string? WalletCode { get; set; }

    public Guid? CreditType { get; set; }
    public string? CreditTypeCode { get; set; }
}
