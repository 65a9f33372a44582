/*
 * Holds a non-nullable folder id and a nullable color string, unchecked here.
 */
namespace TalteRex.Provider.Media.Models;

public class SetFolderColorModel
{
    public Guid Id { get; set; }
    public string? Color { get; set; }
}
