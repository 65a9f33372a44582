/*
 * Holds a non-nullable folder id and a nullable new name string.
 */
namespace TalteRex.Provider.Media.Models;

public class RenameFolderModel
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
}
