/*
 * Request to save a named key with its type and payload; Metadata starts as an empty dictionary
 * but may be set to null.
 */
namespace TalteRex.Abstractions.Providers.Key.Store;

public class SaveKeyRequestModel
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string Payload { get; set; } = "";
    public Dictionary<string, string>? Metadata { get; set; } = new Dictionary<string, string>();
}
