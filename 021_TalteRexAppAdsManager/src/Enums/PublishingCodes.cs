/*
 * Names the publishing pass reads and writes: the post and media columns it touches, the Instagram
 * container media type and status codes Meta answers with, and the audit actions of a post's
 * publishing life cycle.
 */
using TalteRex.App.AdsManager.Constants;

namespace TalteRex.App.AdsManager.Enums;

public static class Tables
{
    public const string Posts = AdsManagerCollections.Posts;

    public static class PostProperties
    {
        public const string ContentHash = "ContentHash";
        public const string NextAttemptAt = "NextAttemptAt";
        public const string Attempts = "Attempts";
        public const string Link = "Link";
        public const string PostType = "PostType";
        public const string Delivery = "Delivery";
    }

    public static class MediaProperties
    {
        public const string Kind = "Kind";
    }
}

/// <summary>Instagram container media types beyond images and videos.</summary>
public static class MediaTypes
{
    public const string Reels = "REELS";
}

/// <summary>The status_code of an Instagram media container.</summary>
public static class StatusCodes
{
    public const string InProgress = "IN_PROGRESS";
    public const string Finished = "FINISHED";
    public const string Error = "ERROR";
    public const string Expired = "EXPIRED";
}

/// <summary>Audit actions written while a post is published.</summary>
public static class AuditActions
{
    public const string Expire = "EXPIRE";
    public const string PublishStart = "PUBLISH_START";
    public const string Published = "PUBLISHED";
    public const string Fail = "FAIL";
}
