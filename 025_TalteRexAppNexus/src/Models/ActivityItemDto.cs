/*
 * Carries one activity-feed entry: its kind, the message, a timestamp and an optional thread
 * preview.
 */
namespace TalteRex.App.Nexus.Models
{
    public class ActivityItemDto
    {
        public string Kind { get; set; } = "";
        public MessageDto Message { get; set; } = new MessageDto();
        public DateTime At { get; set; }

        public string? ThreadPreview { get; set; }
    }
}
