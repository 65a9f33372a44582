/*
 * Holds one entitlement, mapped to JSON property names that match the C# names exactly.
 */
using System.Text.Json.Serialization;

namespace TalteRex.Abstractions.Core;

public class OBROVIKEntitlementItem
{
    [JsonPropertyName("Id")]
    public Guid Id { get; set; }

    [JsonPropertyName("Name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("Code")]
    public string Code { get; set; } = "";

    [JsonPropertyName("Value")]
    public string Value { get; set; } = "";

    public int GetInt(int defaultValue = int.MaxValue)
    {
        // Value "10" yields 10; "", "abc" or "9999999999" fail to parse and return defaultValue.
        if (!int.TryParse(Value, out var parsed))
        {
            return defaultValue;
        }

        return parsed;
    }
}
