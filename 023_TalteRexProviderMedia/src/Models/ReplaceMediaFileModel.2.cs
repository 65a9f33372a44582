/*
 * Request data that names the media item whose file is replaced.
 */
namespace TalteRex.Provider.Media.Models
{
    public class ReplaceMediaFileModel
    {
        public Guid MediaId { get; set; }
    }
}
