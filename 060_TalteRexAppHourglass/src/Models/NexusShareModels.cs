/*
 * Data shapes for listing share targets and for sharing a card to a chat hub channel. The share
 * request names the item, the target channel and an optional comment. It also carries the card's
 * title, subtitle, icon, label-value fields and string data. Title, ItemId and the labels start
 * empty rather than null, and a target's Kind defaults to "channel".
 */
using System.Text.Json.Serialization;

namespace TalteRex.App.Hourglass.Models;

public class GetNexusShareTargetsModel
{
    public bool CheckOnly { get; set; }
}

public class ShareToNexusModel
{
    public string? ProjectId { get; set; }
    public string ItemId { get; set; } = "";

    public Guid ChannelId { get; set; }
    public string? Comment { get; set; }

    // Card content
    public string Title { get; set; } = "";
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
