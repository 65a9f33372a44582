/*
 * Request to delete a stored key identified only by its name.
 */
namespace TalteRex.Abstractions.Providers.Key.Store;

public class DeleteKeyRequestModel
{
    public string Name { get; set; } = "";
}
