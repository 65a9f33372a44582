/*
 * Gift create or update request. The wallet is named by Wallet id or WalletCode, and IsActive and
 * SortOrder start at true and 0.
 */
namespace TalteRex.App.Digital.Wallet.Models;

public class UpsertGiftModel
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = "";
    public Guid? Wallet { get; set; }
    public string? WalletCode { get; set; }
    public decimal CreditAmount { get; set; }
    public string? Trigger { get; set; }
    public bool? IsActive { get; set; } = true;
    public int? SortOrder { get; set; } = 0;
}
