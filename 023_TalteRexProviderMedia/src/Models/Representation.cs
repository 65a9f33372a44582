namespace TalteRex.Provider.Media.Models;

/// <summary>
/// Field names of a stored record, read by the folder helpers through nameof.
/// </summary>
public class Representation
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
}

public class MediaFolderRepresentation : Representation
{
    public Guid? ParentId { get; set; }
}
