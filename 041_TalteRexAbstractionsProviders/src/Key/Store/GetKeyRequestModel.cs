/*
 * Request to fetch a stored key by name, with no plugin selector.
 */
namespace TalteRex.Abstractions.Providers.Key.Store;

public class GetKeyRequestModel
{
    public string Name { get; set; } = "";
}
