/*
 * Request data for creating a folder: a name and an optional parent folder.
 */
namespace TalteRex.Provider.Media.Models
{
    public class CreateFolderModel
    {
        public string? Name { get; set; }
        public Guid? ParentId { get; set; }
    }
}
