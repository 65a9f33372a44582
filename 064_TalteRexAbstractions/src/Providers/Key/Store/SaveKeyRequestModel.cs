/*
 * Carries a key's name, type, payload and string metadata for saving.
 */
namespace TalteRex.Abstractions.Providers.Key.Store;

public class SaveKeyRequestModel
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string Payload { get; set; } = "";
    /// <summary>
    /// Starts as an empty dictionary, so callers can add entries without a null check.
    /// </summary>
    public Dictionary<string, string> Metadata { get; set; } = new();
}
