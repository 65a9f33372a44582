/*
 * Carries currency fields as a name-to-value map, empty by default.
 */
namespace TalteRex.Abstractions.Providers.Internationalization;

public class InsertCurrencyRequest
{
    public Dictionary<string, object> Data { get; set; } = new();
}
