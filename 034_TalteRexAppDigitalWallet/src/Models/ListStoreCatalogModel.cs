/*
 * Request for the store catalog of one wallet code, optionally narrowed by a platform string.
 */
namespace TalteRex.App.Digital.Wallet.Models;

public class ListStoreCatalogModel
{
    public string WalletCode { get; set; } = "";
    public string? Platform { get; set; }
}
