/*
 * Request read by UpsertWalletItemPaymentGateway. There, AllowedPlatforms and ExternalPriceMapping
 * are stored as JSON text. A null for either leaves the stored value untouched, and a blank
 * ExternalProductId is ignored.
 */
namespace TalteRex.App.Digital.Wallet.Models;

public class UpsertWalletItemPaymentGatewayModel
{
    public Guid? Id { get; set; }
    public Guid? WalletItemId { get; set; }
    public string? GatewayName { get; set; }
    public string ExternalProductId { get; set; } = "";
    public List<string>? AllowedPlatforms { get; set; }
    public Dictionary<string, string>? ExternalPriceMapping { get; set; }
    public bool? IsActive { get; set; } = true;
}
