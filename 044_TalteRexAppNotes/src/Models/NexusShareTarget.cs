/*
 * Shapes for sharing a note to a channel as a card: a query for available targets, the card
 * request with optional labelled fields and string data, and the target entries sent back.
 */
namespace TalteRex.App.Notes.Models
{
    public class GetNexusShareTargetsModel
    {
        public bool CheckOnly { get; set; } = false;
    }

    public class ShareToNexusModel
    {
        public Guid ChannelId { get; set; }
        /// <summary>
        /// ItemId and Title start as empty strings rather than null, so they hold a non-null value
        /// unless null is assigned.
        /// </summary>
        public string ItemId { get; set; } = "";
        public string Title { get; set; } = "";
        public string? Comment { get; set; }
        public string? Subtitle { get; set; }
        public string? Icon { get; set; }
        public List<NexusCardField>? Fields { get; set; }
        public Dictionary<string, string>? Data { get; set; }
    }

    public class NexusCardField
    {
        public string Label { get; set; } = "";
        public string Value { get; set; } = "";
    }

    public class NexusShareTarget
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public string Kind { get; set; } = "channel";
    }
}
