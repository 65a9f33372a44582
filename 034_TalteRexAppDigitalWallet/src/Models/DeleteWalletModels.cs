/*
 * Delete requests of the wallet, wallet item and gateway mapping actions: a wallet is named by its
 * code, an item by its Id, and a mapping by its wallet item and gateway name.
 */
namespace TalteRex.App.Digital.Wallet.Models;

public class DeleteWalletModel
{
    public string? Code { get; set; }
}

public class DeleteWalletItemModel
{
    public Guid Id { get; set; }
}

public class DeleteWalletItemPaymentGatewayModel
{
    public Guid WalletItemId { get; set; }
    public string? GatewayName { get; set; }
}
