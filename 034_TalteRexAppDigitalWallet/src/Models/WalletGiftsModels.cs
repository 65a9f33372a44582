/*
 * Request shapes for listing gifts, filtered by active state and trigger, and for saving a gift
 * with its credit amount, wallet, trigger and sort order.
 */
namespace TalteRex.App.Digital.Wallet.Models;

public class ListGiftsModel
{
    public bool? ActiveOnly { get; set; } = true;

    /// <summary>Filter by trigger event.</summary>
    public string? Trigger { get; set; }
}

public class UpsertGiftModel
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// The wallet can be given either by id or by code.
    /// </summary>
    public Guid? Wallet { get; set; }
    public string? WalletCode { get; set; }
    public decimal CreditAmount { get; set; }
    public bool? IsActive { get; set; } = true;
    public string? Trigger { get; set; }
    public int? SortOrder { get; set; } = 0;
}
