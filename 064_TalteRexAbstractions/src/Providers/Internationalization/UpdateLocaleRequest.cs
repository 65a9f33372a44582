/*
 * Pairs the locale's Guid with a map of the fields to change.
 */
namespace TalteRex.Abstractions.Providers.Internationalization;

public class UpdateLocaleRequest
{
    public Guid Id { get; set; }
    public Dictionary<string, object> Data { get; set; } = new();
}
