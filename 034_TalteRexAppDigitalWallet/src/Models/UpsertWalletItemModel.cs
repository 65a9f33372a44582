/*
 * Request read by UpsertWalletItem. Id is required there, Name must be non-blank to apply, and
 * ValueAmount applies only when above zero.
 */
namespace TalteRex.App.Digital.Wallet.Models;

public class UpsertWalletItemModel
{
    public Guid? Id { get; set; }
    public string WalletCode { get; set; } = "";
    public string? Sku { get; set; }
    public string Name { get; set; } = "";
    public decimal ValueAmount { get; set; }
    public bool? IsActive { get; set; } = true;
    public int? SortOrder { get; set; } = 0;
}
