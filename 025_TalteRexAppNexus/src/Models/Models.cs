/*
 * Defines request bodies and response shapes for canvas comments, reactions, versions and
 * templates, shareable cards, channel links, and creating and updating channels. Request models
 * rely on DataAnnotations [Required] for validation. Optional fields are nullable, so an omitted
 * value can be told apart from one that was sent. Block Ids are strings, as are the template Ids
 * in CanvasTemplateDto and CreateCanvasModel.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.App.Nexus.Models
{
    public class AddCanvasCommentModel
    {
        [Required]
        public Guid CanvasId { get; set; }

        /// <summary>
        /// Not marked [Required], so an omitted BlockId arrives as the empty string instead of
        /// failing validation.
        /// </summary>
        public string BlockId { get; set; } = "";

        [Required]
        public string? Body { get; set; }
    }

    public class CanvasCommentIdModel
    {
        [Required]
        public Guid CommentId { get; set; }
    }

    public class ToggleCanvasReactionModel
    {
        [Required]
        public Guid CanvasId { get; set; }

        public string BlockId { get; set; } = "";

        [Required]
        public string Emoji { get; set; } = "";
    }

    public class CanvasVersionIdModel
    {
        [Required]
        public Guid VersionId { get; set; }
    }

    public class CanvasIdModel
    {
        [Required]
        public Guid CanvasId { get; set; }
    }

    public class CreateCanvasModel
    {
        [Required]
        public Guid ChannelId { get; set; }

        /// <summary>
        /// Nullable and not required, so a canvas may be created without a title.
        /// </summary>
        public string? Title { get; set; }

        // A saved template to seed the new canvas from; absent starts it empty.
        public string? TemplateId { get; set; }
    }

    // A reusable canvas layout.
    public class CanvasTemplateDto
    {
        /// <summary>
        /// A string, the same type as CreateCanvasModel.TemplateId, so it can be passed back
        /// unchanged when a canvas is created from this template.
        /// </summary>
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Icon { get; set; } = "";
        public string Category { get; set; } = "";
        public string Title { get; set; } = "";
        public List<CanvasBlockDto> Blocks { get; set; } = new List<CanvasBlockDto>();
        public bool IsCustom { get; set; }
        public Guid? CreatedBy { get; set; }
        public bool CanDelete { get; set; }
    }

    public class SaveCanvasTemplateModel
    {
        [Required]
        public Guid CanvasId { get; set; }

        /// <summary>
        /// Required, so the template name must be non-blank text, while Description stays optional.
        /// </summary>
        [Required]
        public string? Name { get; set; }

        public string? Description { get; set; }
    }

    public class CanvasTemplateIdModel
    {
        [Required]
        public Guid TemplateId { get; set; }
    }

    public class SaveCanvasModel
    {
        [Required]
        public Guid CanvasId { get; set; }

        public string? Title { get; set; }
        public string? HeaderUrl { get; set; }

        /// <summary>
        /// A null list is distinct from an empty one, so an omitted block list can be told apart
        /// from one that removes every block.
        /// </summary>
        public List<CanvasBlockDto>? Blocks { get; set; }
        /// <summary>
        /// The editor's loaded version stamp.
        /// </summary>
        public DateTime? BaseEditedAt { get; set; }
    }

    // A rich attachment card: application results, changelog entries, and anything a parent
    // workspace composes beyond a plain link.
    public class CardDto
    {
        public string Source { get; set; } = "";
        public string Title { get; set; } = "";
        public string Url { get; set; } = "";
        public string? Subtitle { get; set; }
        public string? Icon { get; set; }
        public List<CardFieldDto>? Fields { get; set; }
        /// <summary>
        /// Classifies the card so a source can recognize its own cards.
        /// </summary>
        public string? Kind { get; set; }
        /// <summary>Opaque source-defined fields. The source, not the generator, knows their meaning.</summary>
        public Dictionary<string, string>? Data { get; set; }
        public string? SourceApp { get; set; }
        public bool? SourceInstalled { get; set; }
    }

    public class CardFieldDto
    {
        public string Label { get; set; } = "";
        public string Value { get; set; } = "";
    }

    // A Share tool's written card as a message in a conversation.
    public class ShareToConversationModel
    {
        [Required]
        public Guid ChannelId { get; set; }
        public string? Comment { get; set; }
        /// <summary>
        /// Neither Comment nor Card is required, so validation accepts a share carrying either one,
        /// both or neither.
        /// </summary>
        public CardDto? Card { get; set; }
        public string? ClientId { get; set; }
    }

    public class ChannelLinkDto
    {
        public Guid Id { get; set; }
        public string Title { get; set; } = "";
        public string Url { get; set; } = "";
        /// <summary>
        /// Non-nullable, unlike the optional author Guids on canvases, so every link carries the
        /// Guid of whoever added it.
        /// </summary>
        public Guid AddedBy { get; set; }
    }

    public class AddChannelLinkModel
    {
        [Required]
        public Guid ChannelId { get; set; }

        public string? Title { get; set; }

        [Required]
        public string Url { get; set; } = "";
    }

    public class RemoveChannelLinkModel
    {
        [Required]
        public Guid ChannelId { get; set; }

        [Required]
        public Guid LinkId { get; set; }
    }

    public class GetChannelsModel
    {
        /// <summary>
        /// Defaults to false when the request omits it.
        /// </summary>
        public bool IncludeBrowsable { get; set; }
    }

    public class CreateChannelModel
    {
        /// <summary>
        /// The empty default fails [Required], so a channel cannot be created without a non-blank
        /// name.
        /// </summary>
        [Required]
        public string Name { get; set; } = "";
        public string? Description { get; set; }
        public string? Topic { get; set; }
        /// <summary>
        /// Plain bools default to false, so omitted flags give a public channel with OwnersOnlyPost
        /// and AutoJoin off.
        /// </summary>
        public bool IsPrivate { get; set; }
        public bool OwnersOnlyPost { get; set; }
        public bool AutoJoin { get; set; }

        /// <summary>
        /// Workspace members invited straight in as participants.
        /// </summary>
        public List<Guid>? MemberIds { get; set; }
    }

    public class UpdateChannelModel
    {
        [Required]
        public Guid ChannelId { get; set; }

        /// <summary>
        /// Every field besides ChannelId is nullable, so null can mark a field as not sent, unlike
        /// CreateChannelModel, whose flags are plain bools.
        /// </summary>
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Topic { get; set; }
        public bool? OwnersOnlyPost { get; set; }
        public bool? AutoJoin { get; set; }
        public string? DigestPeriod { get; set; }
        public int? RetentionDays { get; set; }
    }
}
