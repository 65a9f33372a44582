/*
 * Filter for listing the items of one wallet by code. ActiveOnly starts true.
 */
namespace TalteRex.App.Digital.Wallet.Models;

public class ListWalletItemsModel
{
    public string WalletCode { get; set; } = "";
    public bool? ActiveOnly { get; set; } = true;
}
