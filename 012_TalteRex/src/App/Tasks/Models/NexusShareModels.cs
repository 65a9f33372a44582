/*
 * Shapes for posting a task to the team chat and for listing where it can go. A share request
 * carries the target channel, an optional comment, the task's id and title, and optional card
 * fields and string data. A target is an id, a name and a kind.
 */
namespace TalteRex.App.Tasks.Models;

public class ShareToNexusModel
{
    public Guid ChannelId { get; set; }
    public string? Comment { get; set; }

    public string ItemId { get; set; } = "";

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

    /// <summary>
    /// Stays "channel" unless the sender sets another kind.
    /// </summary>
    public string Kind { get; set; } = "channel";
}

public class GetNexusShareTargetsModel
{
    public bool CheckOnly { get; set; }
}
