namespace TalteRex.App.Nexus.Models;

public class AddCanvasCommentModel
{
    public Guid CanvasId { get; set; }
    /// <summary>Block id to pin the comment to; empty for a note on the canvas as a whole.</summary>
    public string BlockId { get; set; } = "";
    public string? Body { get; set; }
}

public class CanvasCommentIdModel
{
    public Guid CommentId { get; set; }
}

public class ToggleCanvasReactionModel
{
    public Guid CanvasId { get; set; }
    /// <summary>Block id the reaction hangs off; empty for a reaction to the canvas as a whole.</summary>
    public string BlockId { get; set; } = "";
    public string Emoji { get; set; } = "";
}

public class CanvasVersionIdModel
{
    public Guid VersionId { get; set; }
}

public class CanvasIdModel
{
    public Guid CanvasId { get; set; }
}

public class CreateCanvasModel
{
    public Guid ChannelId { get; set; }
    public string? Title { get; set; }
    /// <summary>
    /// When set, the new canvas starts with that template's contents instead of an empty document.
    /// </summary>
    public string? TemplateId { get; set; }
}

public class SaveCanvasTemplateModel
{
    public Guid CanvasId { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
}

public class CanvasTemplateIdModel
{
    public Guid TemplateId { get; set; }
}

public class SaveCanvasModel
{
    public Guid CanvasId { get; set; }
    public string? Title { get; set; }
    public string? HeaderUrl { get; set; }
    /// <summary>The whole document; replaces the saved blocks.</summary>
    public List<CanvasBlockDto>? Blocks { get; set; }
    /// <summary>The timestamp this client's snapshot was taken at; null when the client hasn't seen the document yet.</summary>
    public DateTime? BaseEditedAt { get; set; }
}
