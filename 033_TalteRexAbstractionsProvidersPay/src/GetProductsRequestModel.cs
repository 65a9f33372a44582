/*
 * Filters a product listing; Active is a nullable bool and StoreId is optional.
 */
namespace TalteRex.Abstractions.Providers.Payment.Gateway;

public class GetProductsRequestModel
{
    public string? Plugin { get; set; }
    public bool? Active { get; set; }
    public string? StoreId { get; set; }
}
