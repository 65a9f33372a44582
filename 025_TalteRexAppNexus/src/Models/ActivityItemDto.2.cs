namespace TalteRex.App.Nexus.Models;

public class ActivityItemDto
{
    /// <summary>"thread", "mention" or "dm".</summary>
    public string Kind { get; set; } = "";
    public MessageDto Message { get; set; } = new MessageDto();
    public DateTime At { get; set; }
    /// <summary>Preview of the thread's root message + its channel — only set for Kind "thread".</summary>
    public string? ThreadPreview { get; set; }
}
