namespace TalteRex.App.Nexus.Models;

public class ListInputModel
{
    public Guid Id { get; set; }
    public Guid ChannelId { get; set; }
    public string? Title { get; set; }
    /// <summary>Preset key the client ships ("decision_log", "interview_pipeline", "location_checkin"); seeds columns on create only.</summary>
    public string? Template { get; set; }
    /// <summary>On update, a non-null list replaces the whole schema.</summary>
    public List<ListColumnDto>? Columns { get; set; }
}

public class ListItemInputModel
{
    /// <summary>Null to create; set to update an existing item's cells.</summary>
    public Guid? Id { get; set; }
    public Guid ListId { get; set; }
    /// <summary>Cell values keyed by column key.</summary>
    public Dictionary<string, string>? Values { get; set; }
    /// <summary>On create, insertion position among the list's live items; appended at the end when null.</summary>
    public int? Position { get; set; }
}
