/*
 * Holds a non-nullable folder id and a nullable target parent id.
 */
namespace TalteRex.Provider.Media.Models;

public class MoveFolderModel
{
    public Guid Id { get; set; }
    public Guid? ParentId { get; set; }
}
