namespace TalteRex.App.Nexus.Models;

/// <summary>
/// A payload rendered as a structured card — from an inbound integration webhook, or shared in chat
/// when an app action / agent tool needs to show more than plain text.
/// </summary>
public class CardDto
{
    public string Source { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Subtitle { get; set; }
    public string Url { get; set; } = "";
    public string? Icon { get; set; }
    public List<CardFieldDto>? Fields { get; set; }

    // Structured metadata from an app component. The client renders contact / person cards from these,
    // and offers "Open in <app>" wherever the owning app is installed.
    public string? Kind { get; set; }
    public Dictionary<string, string>? Data { get; set; }
    public string? SourceApp { get; set; }
    public bool? SourceInstalled { get; set; }
}

public class CardFieldDto
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
}

public class ShareToConversationModel
{
    public Guid ChannelId { get; set; }
    public string? Comment { get; set; }
    public CardDto? Card { get; set; }
    public string? ClientId { get; set; }
}
