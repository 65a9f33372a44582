/*
 * Names the stored key to read; empty by default.
 */
namespace TalteRex.Abstractions.Providers.Key.Store;

public class GetKeyRequestModel
{
    public string Name { get; set; } = "";
}
