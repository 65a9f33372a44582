/*
 * Carries an optional Plugin string and the product id, which defaults to empty.
 */
namespace TalteRex.Abstractions.Providers.Payment.Gateway;

public class GetProductRequestModel
{
    public string? Plugin { get; set; }
    public string ProductId { get; set; } = "";
}
