/*
 * Describes a product update. Only ProductId is required; every other field is nullable, so an
 * unset field stays null and can be told apart from one the caller set. Active is a nullable bool,
 * which makes a change to the active state optional as well.
 */
using System.Collections.Generic;

namespace TalteRex.Abstractions.Providers.Payment.Gateway;

public class UpdateProductRequestModel
{
    public string? Plugin { get; set; }
    public string ProductId { get; set; } = "";
    public string? Name { get; set; }
    public string? Description { get; set; }
    public decimal? Amount { get; set; }
    public string? Currency { get; set; }
    public List<string>? Images { get; set; }
    public Dictionary<string, string>? Metadata { get; set; }
    public string? StoreId { get; set; }
    public bool? Active { get; set; }
}
