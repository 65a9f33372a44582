/*
 * Holds the text values for a post's state, target and format, the state sets that decide what may
 * still be done to a post, and the numeric limits a post is checked against before it is
 * published. Values are compared as the exact upper-case text stored on the post row. The HashSets
 * use the default case-sensitive comparer, so "draft" does not match Draft.
 */
using System;
using System.Collections.Generic;

namespace TalteRex.App.AdsManager.Constants;

/// <summary>
/// Post states. Stored as plain text in POSTS_DATA.STATE.
///
/// DRAFT → PENDING_APPROVAL → SCHEDULED → PUBLISHING → PUBLISHED
///                   ↘ REJECTED            ↘ SCHEDULED (retry within window)
///                                          ↘ FAILED
///
/// EXPIRED is reserved for posts that never left DRAFT and whose intended
/// slot has passed; it is never written once a post is in a review state,
/// because an approver needs to be able to look at those.
/// </summary>
public static class PostStates
{
    public const string Draft = "DRAFT";
    public const string PendingApproval = "PENDING_APPROVAL";
    public const string Scheduled = "SCHEDULED";
    /// <summary>
    /// Publishing is counted toward the quota but is neither editable nor cancellable, so a post
    /// being sent cannot be changed or withdrawn through these sets.
    /// </summary>
    public const string Publishing = "PUBLISHING";
    public const string Published = "PUBLISHED";
    public const string Rejected = "REJECTED";
    /// <summary>
    /// Expired, Cancelled, Failed and Deleted belong to none of the sets below, so such a post can
    /// be neither edited nor cancelled and does not take up a quota slot.
    /// </summary>
    public const string Expired = "EXPIRED";
    public const string Cancelled = "CANCELLED";
    public const string Failed = "FAILED";
    public const string Deleted = "DELETED";

    /// <summary>States in which a post's content may still be changed.</summary>
    public static readonly HashSet<string> Editable = new HashSet<string>
    {
        Draft,
        Rejected,
        PendingApproval,
        Scheduled,
    };

    /// <summary>
    /// Once a post is PUBLISHING or PUBLISHED, cancelling means deleting it
    /// from the platform as well, which is a separate and destructive action.
    /// </summary>
    public static readonly HashSet<string> Cancellable = new HashSet<string>
    {
        Draft,
        Rejected,
        PendingApproval,
        Scheduled,
    };

    /// <summary>
    /// States that occupy a slot in the rolling 24-hour per-business quota.
    /// Everything else has either not happened yet or will never reach Meta.
    /// </summary>
    public static readonly HashSet<string> Counted = new HashSet<string>
    {
        Scheduled,
        Publishing,
        Published,
    };
}

/// <summary>Where a post is being published. Stored as plain text in POSTS_DATA.TARGET.</summary>
public static class PostTargets
{
    /// <summary>
    /// These values are the exact text written to the TARGET column. All lists Page before
    /// Instagram, and that order is the one callers present.
    /// </summary>
    public const string Page = "PAGE";
    public const string Instagram = "INSTAGRAM";

    /// <summary>Canonical order, used by the settings endpoint and the frontend.</summary>
    public static readonly IReadOnlyList<string> All = new[] { Page, Instagram };
}

/// <summary>Post format. Stored as plain text in POSTS_DATA.POST_TYPE.</summary>
public static class PostTypes
{
    /// <summary>
    /// A Carousel must hold between CarouselMin and CarouselMax cards; Feed and Reel have no
    /// card-count rule here.
    /// </summary>
    public const string Feed = "FEED";
    public const string Carousel = "CAROUSEL";
    public const string Reel = "REEL";

    /// <summary>Canonical order, used by the settings endpoint and the frontend.</summary>
    public static readonly IReadOnlyList<string> All = new[] { Feed, Carousel, Reel };
}

/// <summary>
/// Limits inherited from Meta's own publishing rules, not invented here, so a
/// post this app accepts should never be one Graph API rejects for a reason We
/// could have caught locally.
/// </summary>
public static class PostRules
{
    /// <summary>Meta truncates silently past this; we refuse instead.</summary>
    public const int InstagramCaptionMax = 2200;

    /// <summary>Instagram's hard cap on hashtags in one caption.</summary>
    public const int InstagramHashtagsMax = 30;

    /// <summary>Instagram's hard cap on @mentions via user_tags.</summary>
    public const int InstagramMentionsMax = 20;

    /// <summary>
    /// Facebook page posts cap the message at 63,206 characters. Graph API
    /// rejects past this with message_too_long; we refuse locally instead.
    /// The 2,200 cap above is IG-specific and stays untouched.
    /// </summary>
    public const int FacebookMessageMax = 63_206;

    /// <summary>A carousel is two or more cards; fewer collapses to a feed post.</summary>
    public const int CarouselMin = 2;
    /// <summary>
    /// Together with CarouselMin this allows 2 to 10 cards, so a post with 1 card or with 11 cards
    /// falls outside the range.
    /// </summary>
    public const int CarouselMax = 10;

    /// <summary>Portrait/landscape limits Instagram enforces at /media.</summary>
    public const double InstagramMinAspect = 0.8;
    /// <summary>
    /// The aspect ratio is width divided by height. A 1080×1350 portrait gives 0.8 and passes at
    /// the lower bound, while 1080×1920 gives 0.5625 and falls below it.
    /// </summary>
    public const double InstagramMaxAspect = 1.91;

    /// <summary>Byte guards matching Meta's published per-format ceilings.</summary>
    public const long InstagramImageMaxBytes = 8 * 1024 * 1024;
    /// <summary>
    /// The 8 MiB Instagram cap is tighter than the 10 MiB page cap, so a 9 MiB image may go to a
    /// page but not to Instagram.
    /// </summary>
    public const long FacebookImageMaxBytes = 10 * 1024 * 1024;
    public const long ImageMaxBytes = 10 * 1024 * 1024;
    /// <summary>
    /// 100 MiB, which is 104,857,600 bytes, applies to video whatever the target.
    /// </summary>
    public const long VideoMaxBytes = 100 * 1024 * 1024;

    /// <summary>How long a media URL stays valid, in seconds.</summary>
    public const int MediaUrlSeconds = 3600;

    /// <summary>
    /// How far ahead a slot may be booked. Long enough for a serious plan,
    /// short enough that a typo in the year cannot silently post in 2031.
    /// </summary>
    public static readonly TimeSpan MaxScheduleAhead = TimeSpan.FromDays(90);

    /// <summary>
    /// How long a FAILED post may still be retried at its intended time.
    /// Longer than this and a stale slot would fire at an unsuitable hour,
    /// which is why it defaults to still inside one day.
    /// </summary>
    public static readonly TimeSpan RetryWindow = TimeSpan.FromHours(24);

    /// <summary>
    /// How long a post's media may stay in blob storage after it is
    /// published or terminally failed. 30 days: long enough to retry a
    /// failure with its media intact, short enough that storage stops
    /// growing. The cleanup timer walks every project every day.
    /// </summary>
    public static readonly TimeSpan MediaRetention = TimeSpan.FromDays(30);
}
