/*
 * Request data that names the folder whose path is requested.
 */
namespace TalteRex.Provider.Media.Models
{
    public class GetFolderPathModel
    {
        public Guid Id { get; set; }
    }
}
