/*
 * Request data for editing a media item's text details; Title, Caption and Description are each
 * nullable strings.
 */
namespace TalteRex.Provider.Media.Models
{
    public class UpdateMediaDetailsModel
    {
        public Guid MediaId { get; set; }
        public string? Title { get; set; }
        public string? Caption { get; set; }
        public string? Description { get; set; }
    }
}
