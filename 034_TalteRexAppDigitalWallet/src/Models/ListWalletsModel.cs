/*
 * Filter for listing wallets. ActiveOnly starts true unless the request sets it.
 */
namespace TalteRex.App.Digital.Wallet.Models;

public class ListWalletsModel
{
    public bool? ActiveOnly { get; set; } = true;
}
