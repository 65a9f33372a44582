/*
 * Holds the fields for creating a product. Name defaults to empty, Currency defaults to "usd", and
 * Amount, images, metadata and StoreId are optional.
 */
using System.Collections.Generic;

namespace TalteRex.Abstractions.Providers.Payment.Gateway;

public class CreateProductRequestModel
{
    public string? Plugin { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public decimal? Amount { get; set; }
    public string Currency { get; set; } = "usd";
    public List<string>? Images { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
    public string? StoreId { get; set; }
}
