/*
 * Wallet create or update request. Id is nullable, Code and Name start empty, IsActive starts true
 * and SortOrder starts at 0.
 */
namespace TalteRex.App.Digital.Wallet.Models;

public class UpsertWalletModel
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public bool? IsActive { get; set; } = true;
    public int? SortOrder { get; set; } = 0;
}
