/*
 * Names the stored key to delete; empty by default.
 */
namespace TalteRex.Abstractions.Providers.Key.Store;

public class DeleteKeyRequestModel
{
    public string Name { get; set; } = "";
}
