/*
 * Shapes canvas data for the client: blocks, a summary, and a full canvas that extends the summary
 * with a header, edit and delete flags, and blocks. It also covers block comments, a feedback
 * bundle of comments and reactions, and saved versions. Comments and reactions point at blocks
 * through the block's string Id, while canvases, versions and comments carry Guid Ids.
 */
namespace TalteRex.App.Nexus.Models
{
    /// <summary>
    /// A content block of a channel canvas.
    /// </summary>
    public class CanvasBlockDto
    {
        public string Id { get; set; } = "";
        /// <summary>
        /// A block created without a type defaults to "p". Checked stays null unless set, so it can
        /// be absent rather than false.
        /// </summary>
        public string Type { get; set; } = "p";
        public string Text { get; set; } = "";
        public bool? Checked { get; set; }
    }

    public class CanvasSummaryDto
    {
        public Guid Id { get; set; }
        public Guid ChannelId { get; set; }
        public string Title { get; set; } = "";
        public DateTime? EditedAt { get; set; }
        public Guid? EditedBy { get; set; }
        public Guid? CreatedBy { get; set; }
    }

    public class CanvasDto : CanvasSummaryDto
    {
        public string? HeaderUrl { get; set; }
        public bool CanEdit { get; set; }
        public bool CanDelete { get; set; }
        public List<CanvasBlockDto> Blocks { get; set; } = new List<CanvasBlockDto>();
    }

    public class CanvasCommentDto
    {
        public Guid Id { get; set; }
        public Guid CanvasId { get; set; }
        /// <summary>
        /// Matches CanvasBlockDto.Id, which is a string rather than a Guid; it defaults to empty.
        /// </summary>
        public string BlockId { get; set; } = "";
        public string Body { get; set; } = "";
        public Guid? AuthorId { get; set; }
        public DateTime? CreatedOn { get; set; }
        public bool CanDelete { get; set; }
    }

    /// <summary>
    /// Inline discussion for a canvas: block comments plus per-block emoji reactions.
    /// </summary>
    public class CanvasFeedbackDto
    {
        public Guid CanvasId { get; set; }
        public bool CanComment { get; set; }
        public List<CanvasCommentDto> Comments { get; set; } = new List<CanvasCommentDto>();
        /// <summary>blockId -> emoji -> user ids who reacted.</summary>
        public Dictionary<string, Dictionary<string, List<Guid>>> Reactions { get; set; } = new Dictionary<string, Dictionary<string, List<Guid>>>();
    }

    public class CanvasVersionDto
    {
        public Guid Id { get; set; }
        public Guid CanvasId { get; set; }
        public string Title { get; set; } = "";
        public DateTime? EditedAt { get; set; }
        public Guid? EditedBy { get; set; }
        public string? HeaderUrl { get; set; }
        /// <summary>
        /// Nullable, unlike CanvasDto.Blocks, which starts as an empty list, so a version can carry
        /// no block list at all.
        /// </summary>
        public List<CanvasBlockDto>? Blocks { get; set; }
    }
}
