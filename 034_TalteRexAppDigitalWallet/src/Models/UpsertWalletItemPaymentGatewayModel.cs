/*
 * Request read by UpsertWalletItemPaymentGateway. There, AllowedPlatforms and ExternalPriceMapping
 * are stored as JSON text. A null for either leaves the stored value untouched, and a blank
 * ExternalProductId is ignored.
 */
namespace TalteRex.App.Digital.Wallet.Models;

public class UpsertWalletItemPaymentGatewayModel
{
    public Guid? Id { get; set; }
    public Guid WalletItemId { get; set; }
    public string? GatewayName { get; set; }
    public string ExternalProductId { get; set; } = "";
    public List<string>? AllowedPlatforms { get; set; }
    public Dictionary<string, string>? ExternalPriceMapping { get; set; }
    public bool? IsActive { get; set; } = true;
    // Store identifiers and the web-view flag the store catalog reads from the mapping row.
    public string? IosOfferingId { get; set; }
    public string? IosProductId { get; set; }
    public string? AndroidOfferingId { get; set; }
    public string? AndroidProductId { get; set; }
    public bool? OpenInWebView { get; set; }
}
