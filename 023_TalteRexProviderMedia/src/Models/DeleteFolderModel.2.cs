/*
 * Request data that names the folder to delete by its Id.
 */
namespace TalteRex.Provider.Media.Models
{
    public class DeleteFolderModel
    {
        public Guid Id { get; set; }
    }
}
