/*
 * Filter for listing gateway mappings, optionally for one wallet item. ActiveOnly starts true.
 */
namespace TalteRex.App.Digital.Wallet.Models;

public class ListWalletItemPaymentGatewaysModel
{
    public string? WalletItemId { get; set; }
    public bool? ActiveOnly { get; set; } = true;
}
