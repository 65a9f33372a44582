/*
 * Data shapes for canvases: a summary with channel, title and edit and creation stamps; a full
 * canvas that adds the header, the ordered block list and the caller's edit and delete rights;
 * comments pinned to a block id; and saved versions that keep a snapshot of title, header and
 * blocks.
 */
namespace TalteRex.App.Nexus.Models;

public class CanvasSummaryDto
{
    public Guid Id { get; set; }
    public Guid ChannelId { get; set; }
    public string Title { get; set; } = "";
    public DateTime? EditedAt { get; set; }
    public Guid? EditedBy { get; set; }
    public Guid? CreatedBy { get; set; }
}

/// <summary>
/// Inherits every summary field, so a full canvas can be passed wherever a summary is expected.
/// </summary>
public class CanvasDto : CanvasSummaryDto
{
    public string? HeaderUrl { get; set; }
    public List<CanvasBlockDto> Blocks { get; set; } = new List<CanvasBlockDto>();
    public bool CanEdit { get; set; }
    public bool CanDelete { get; set; }
}

public class CanvasCommentDto
{
    public Guid Id { get; set; }
    public Guid CanvasId { get; set; }
    public string BlockId { get; set; } = "";
    public Guid? AuthorId { get; set; }
    public string Body { get; set; } = "";
    public DateTime? CreatedOn { get; set; }
    public bool CanDelete { get; set; }
}

public class CanvasVersionDto
{
    public Guid Id { get; set; }
    public Guid CanvasId { get; set; }
    public string Title { get; set; } = "";
    public string? HeaderUrl { get; set; }
    /// <summary>
    /// Nullable here, unlike the canvas block list, which defaults to an empty list.
    /// </summary>
    public List<CanvasBlockDto>? Blocks { get; set; }
    public DateTime? EditedAt { get; set; }
    public Guid? EditedBy { get; set; }
}
