namespace TalteRex.App.Nexus.Models;

public class WebhookInputModel
{
    public Guid Id { get; set; }
    public Guid ChannelId { get; set; }
    public string? Name { get; set; }
    public string? Icon { get; set; }
    public bool? IsEnabled { get; set; }
}

public class IncomingWebhookModel
{
    /// <summary>Raw request body.</summary>
    public string? Payload { get; set; }
    public string? HookId { get; set; }
    public string? Secret { get; set; }
    public string? HeaderSecret { get; set; }
}

public class WorkflowInputModel
{
    /// <summary>Null to create; set to update an existing workflow.</summary>
    public Guid? Id { get; set; }
    public Guid ChannelId { get; set; }
    public string? Name { get; set; }
    public string? Trigger { get; set; }
    /// <summary>The message this sends — supports {{channel}} {{time}} {{date}} {{day}}.</summary>
    public string? Text { get; set; }
    public bool? IsEnabled { get; set; }
    public List<string>? Keywords { get; set; }
    public string? Emoji { get; set; }
    /// <summary>Schedule workflows: "daily" | "weekdays" | "weekly" | "monthly"; ignored otherwise.</summary>
    public string? Frequency { get; set; }
    /// <summary>"HH:mm".</summary>
    public string? Time { get; set; }
    /// <summary>ISO weekday 1–7 (Monday = 1); only meaningful for the "weekly" frequency.</summary>
    public int? Day { get; set; }
    /// <summary>IANA zone the schedule fires in.</summary>
    public string? TimeZone { get; set; }
    /// <summary>Sender workflows only: "text" | "member".</summary>
    public string? SendAs { get; set; }
    /// <summary>Sender workflows only: the channel to post into.</summary>
    public Guid? TargetChannelId { get; set; }
}

public class NotifyKeywordsModel
{
    public List<string>? Keywords { get; set; }
}

public class TranslateMessageModel
{
    public Guid MessageId { get; set; }
    public string? Language { get; set; }
}

public class AskNexusModel
{
    public string? Question { get; set; }
    public Guid? ChannelId { get; set; }
    /// <summary>BCP 47 language to answer in; null/empty → English.</summary>
    public string? Language { get; set; }
}
