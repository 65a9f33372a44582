/*
 * Request shapes for organic posts: saving a post for one or more targets with optional per-key
 * text overrides, media and a publish time, then asking for approval, approving with a content
 * hash and publish time, rejecting with a reason, and listing by state, target and date window.
 * Every field is nullable, so none is required at the type level.
 */
namespace TalteRex.App.AdsManager.Models
{
    public class SavePostModel
    {
        public string? ProjectId { get; set; }
        public string? PostId { get; set; }
        public List<string>? Targets { get; set; }
        public string? PostType { get; set; }
        public string? Message { get; set; }
        /// <summary>
        /// TextOverrides maps a key to its own message text, kept beside the shared Message.
        /// </summary>
        public Dictionary<string, string>? TextOverrides { get; set; }
        public string? Link { get; set; }
        public List<string>? MediaIds { get; set; }
        public string? PublishAt { get; set; }
        /// <summary>
        /// ClearPublishAt is a separate flag because a null PublishAt cannot by itself tell an
        /// omitted time from one that should be removed.
        /// </summary>
        public bool? ClearPublishAt { get; set; }
    }

    public class PostIdModel
    {
        public string? ProjectId { get; set; }
        public string? PostId { get; set; }
    }

    public class RequestApprovalModel
    {
        public string? ProjectId { get; set; }
        public string? PostId { get; set; }
        public string? Note { get; set; }
    }

    public class ApprovePostModel
    {
        public string? ProjectId { get; set; }
        public string? PostId { get; set; }
        public string? ContentHash { get; set; }
        public string? PublishAt { get; set; }
    }

    public class RejectPostModel
    {
        public string? ProjectId { get; set; }
        public string? PostId { get; set; }
        public string? Reason { get; set; }
    }

    public class ListPostsModel
    {
        public string? ProjectId { get; set; }
        public List<string>? States { get; set; }
        public string? Target { get; set; }
        public string? Since { get; set; }
        public string? Until { get; set; }
        /// <summary>
        /// Nothing in this shape bounds Limit, so zero or negative values are accepted as sent.
        /// </summary>
        public int? Limit { get; set; }
    }
}
