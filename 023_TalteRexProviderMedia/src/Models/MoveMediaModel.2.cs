/*
 * Request data that lists the media Ids to move into an optional folder.
 */
namespace TalteRex.Provider.Media.Models
{
    public class MoveMediaModel
    {
        public List<Guid>? MediaIds { get; set; }
        public Guid? FolderId { get; set; }
    }
}
