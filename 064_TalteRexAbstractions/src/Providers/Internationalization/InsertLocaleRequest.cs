/*
 * Carries locale fields as a name-to-value map, empty by default.
 */
namespace TalteRex.Abstractions.Providers.Internationalization;

public class InsertLocaleRequest
{
    public Dictionary<string, object> Data { get; set; } = new();
}
