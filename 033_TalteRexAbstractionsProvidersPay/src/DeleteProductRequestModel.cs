/*
 * Identifies the product to delete, with a Permanent flag that defaults to false.
 */
namespace TalteRex.Abstractions.Providers.Payment.Gateway;

public class DeleteProductRequestModel
{
    public string? Plugin { get; set; }
    public string ProductId { get; set; } = "";
    public bool Permanent { get; set; }
}
