/*
 * Messages: posting (plain, thread replies, shared cards, forwards, channel events), reading a
 * channel's history, threads and single messages, editing with its history, deleting, reactions,
 * pins, search and the channel's photos. Rows of OBROVIK_APP_NEXUS_MESSAGES keep their structured
 * parts (attachments, card, poll, reactions, edit history, event) as JSON text; ToMessageDtos
 * turns rows into what the client shows.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Nexus.Constants;
using TalteRex.App.Nexus.Models;
using TalteRex.App.Nexus.Services;

namespace TalteRex.App.Nexus;

public partial class NexusApp
{
    /// <summary>
    /// Matches a mention token of the form @[display name](id), where the id is 36 hex digits and
    /// hyphens; group 1 is the shown name and group 2 the id. ToMessageDtos reads group 2 into
    /// MessageDto.Mentions.
    /// </summary>
    private static readonly Regex MentionToken = new(@"@\[([^\]]+)\]\(([0-9a-fA-F-]{36})\)", RegexOptions.Compiled);

    #region Reading

    public Task<APIResult> GetMessages(object obj) => Execute(async () =>
    {
        GetMessagesModel input = Input<GetMessagesModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        await RequireReadAccess(channel, userId);
        // A missing Limit takes the default page size, and any value is forced into
        // 1..MaxMessagePageSize, so a request for 0 still yields one message.
        int limit = Math.Clamp(input.Limit ?? NexusAppConstants.DefaultMessagePageSize, 1, NexusAppConstants.MaxMessagePageSize);

        // Only live top-level messages belong to the channel view; replies (ParentId set) are read
        // through GetThread instead.
        List<DatabaseQuerySearchItem> filter =
        [
            NexusStore.Where("Channel", channel.Id),
            NexusStore.Where("ParentId", null!),
            NexusStore.Where("IsDeleted", false),
        ];
        // Before pages backwards: the client passes the CreatedOn of its oldest shown message and
        // gets the ones strictly older, compared in UTC.
        if (input.Before is DateTime before) filter.Add(NexusStore.Where("CreatedOn", before.ToUniversalTime(), AttributeCondition.LessThan));
        await AddHistoryCutoff(filter);

        // One row past the page tells whether older messages remain.
        List<NexusRecord> rows = await _store.Find(Messages, filter, null, "CreatedOn", limit + 1);
        bool hasMore = rows.Count > limit;
        // Rows arrive newest first. With limit 5 and 6 rows found, HasMore is true, the 5 newest
        // are kept and reversing puts them oldest to newest for display.
        rows = rows.Take(limit).Reverse().ToList();
        return Success.MESSAGES_LOADED.GetAPIResult(new MessagePageDto { Messages = await ToMessageDtos(rows), HasMore = hasMore });
    });

    public Task<APIResult> GetThread(object obj) => Execute(async () =>
    {
        GetThreadModel input = Input<GetThreadModel>(obj);
        Guid userId = await GetCurrentUserId();
        (NexusRecord parent, _) = await ReadableMessage(input.MessageId, userId);
        List<DatabaseQuerySearchItem> filter = [NexusStore.Where("ParentId", parent.Id), NexusStore.Where("IsDeleted", false)];
        await AddHistoryCutoff(filter);
        // Replies are fetched oldest first and capped at MaxThreadReplies.
        List<NexusRecord> replies = await _store.Find(Messages, filter, "CreatedOn", null, NexusAppConstants.MaxThreadReplies);
        // The parent goes first in the batch so one ToMessageDtos call resolves every author, and
        // dtos[0] is the parent while the rest are the replies in order.
        List<MessageDto> dtos = await ToMessageDtos([parent, .. replies]);
        return Success.THREAD_LOADED.GetAPIResult(new ThreadDto { Parent = dtos[0], Replies = dtos.Skip(1).ToList() });
    });

    public Task<APIResult> GetMessage(object obj) => Execute(async () =>
    {
        MessageIdModel input = Input<MessageIdModel>(obj);
        (NexusRecord message, _) = await ReadableMessage(input.MessageId, await GetCurrentUserId());
        return Success.MESSAGES_LOADED.GetAPIResult((await ToMessageDtos([message]))[0]);
    });

    public Task<APIResult> GetPinned(object obj) => Execute(async () =>
    {
        ChannelIdModel input = Input<ChannelIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        await RequireReadAccess(channel, userId);
        // Pinned messages come ordered by PinnedAt and capped at MaxPinnedMessages, the same
        // constant TogglePin uses as its upper limit.
        List<NexusRecord> pinned = await _store.Find(Messages,
            [NexusStore.Where("Channel", channel.Id), NexusStore.Where("IsPinned", true), NexusStore.Where("IsDeleted", false)],
            null, "PinnedAt", NexusAppConstants.MaxPinnedMessages);
        return Success.PINS_LOADED.GetAPIResult(await ToMessageDtos(pinned));
    });

    public Task<APIResult> GetEditHistory(object obj) => Execute(async () =>
    {
        MessageIdModel input = Input<MessageIdModel>(obj);
        (NexusRecord message, _) = await ReadableMessage(input.MessageId, await GetCurrentUserId());
        // EditHistory holds the replaced versions oldest first, and the live body is appended as
        // the current one. For a stored history [v1] and body v2 the list becomes [v1 original, v2
        // current], then after Reverse [v2, v1].
        List<EditVersionDto> versions = Parse<List<EditVersionDto>>(message.GetString("EditHistory")) ?? new();
        // The current version's time is EditedAt when the message was edited and CreatedOn
        // otherwise.
        versions.Add(new EditVersionDto { Body = message.GetString("Body") ?? "", At = message.GetDate("EditedAt") ?? message.GetDate("CreatedOn") ?? DateTime.UtcNow, IsCurrent = true });
        // With no stored history the single current entry is marked both original and current.
        versions[0].IsOriginal = true;
        versions.Reverse();
        return Success.EDIT_HISTORY_LOADED.GetAPIResult(versions);
    });

    /// <summary>A live message the user may read, with its channel.</summary>
    private async Task<(NexusRecord Message, NexusRecord Channel)> ReadableMessage(Guid messageId, Guid userId)
    {
        // A missing row and a soft-deleted row both give MESSAGE_NOT_FOUND, so a deleted message
        // can't be read, edited, reacted to or pinned through any caller.
        NexusRecord message = await _store.GetById(Messages, messageId) ?? throw Fail(Errors.MESSAGE_NOT_FOUND);
        if (message.GetBool("IsDeleted")) throw Fail(Errors.MESSAGE_NOT_FOUND);
        // A message without a Channel value looks up Guid.Empty, which GetChannelOrThrow then has
        // to reject.
        NexusRecord channel = await GetChannelOrThrow(message.GetGuid("Channel") ?? Guid.Empty);
        await RequireReadAccess(channel, userId);
        return (message, channel);
    }

    /// <summary>Messages of a channel whose field matches the pattern, newest first, within the plan's history.</summary>
    private async Task<List<NexusRecord>> GetRecords(string field, string pattern, object filter)
    {
        // The filter object is serialized so its channelId, unlimited and cutoff properties can be
        // read by name; each of the three must be present, or GetProperty throws.
        JsonElement f = JsonSerializer.SerializeToElement(filter);
        List<DatabaseQuerySearchItem> where =
        [
            NexusStore.Where("Channel", f.GetProperty("channelId").GetGuid()),
            NexusStore.Where("IsDeleted", false),
            NexusStore.Where(field, pattern),
        ];
        // The CreatedOn lower bound is added only when the plan limits history, so the cutoff
        // value is not read when unlimited is true.
        if (!f.GetProperty("unlimited").GetBoolean())
            where.Add(NexusStore.Where("CreatedOn", f.GetProperty("cutoff").GetDateTime(), AttributeCondition.GreaterThan));
        return await _store.Find(Messages, where, null, "CreatedOn", NexusAppConstants.MaxChannelFileMessages);
    }

    public Task<APIResult> GetPhotos(object obj) => Execute(async () =>
    {
        ChannelIdModel input = Input<ChannelIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        await RequireReadAccess(channel, userId);
        // A null cutoff from the plan means the whole history is searched.
        DateTime? cutoff = HistoryCutoff(await GetPlan());
        // The LIKE pattern on the Attachments JSON text narrows rows cheaply, but it can also
        // match text that isn't a content type, so the exact check follows.
        List<NexusRecord> rows = await GetRecords("Attachments", "%image/%",
            new { channelId = channel.Id, unlimited = cutoff == null, cutoff = cutoff ?? DateTime.MinValue });
        // Only messages with at least one real image attachment are kept, and non-image files are
        // then stripped from each, so a message with a photo and a PDF shows just the photo.
        List<MessageDto> photos = (await ToMessageDtos(rows)).Where(m => m.Attachments.Any(IsImage)).ToList();
        photos.ForEach(m => m.Attachments = m.Attachments.Where(IsImage).ToList());
        return Success.PHOTOS_LOADED.GetAPIResult(photos);
    });

    /// <summary>
    /// A missing ContentType counts as not an image, and "IMAGE/PNG" counts as one because the
    /// comparison ignores case.
    /// </summary>
    private static bool IsImage(AttachmentDto a) => a.ContentType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true;

    public Task<APIResult> SearchMessages(object obj) => Execute(async () =>
    {
        SearchMessagesModel input = Input<SearchMessagesModel>(obj);
        Guid userId = await GetCurrentUserId();
        string query = (input.Query ?? "").Trim();
        // Any channel, author, has or is filter makes the search filtered, which allows an empty
        // query, such as "everything pinned in this channel".
        bool filtered = input.ChannelId != null || input.AuthorId != null || input.Has?.Count > 0 || input.Is?.Count > 0;
        // A query shorter than MinSearchLength fails, except the fully empty query when a filter
        // is set; a short non-empty query still fails even with filters.
        if (query.Length < NexusAppConstants.MinSearchLength && !(query.Length == 0 && filtered)) throw Fail(Errors.SEARCH_TOO_SHORT);
        // A missing limit asks for the maximum, and any value is clamped to 1..MaxSearchResults.
        int limit = Math.Clamp(input.Limit ?? NexusAppConstants.MaxSearchResults, 1, NexusAppConstants.MaxSearchResults);

        // Event rows (joins, renames and the like) are excluded so only real messages are found.
        List<DatabaseQuerySearchItem> filter = [NexusStore.Where("IsDeleted", false), NexusStore.Where("Event", null!)];
        // The query is escaped before being wrapped in %, so a % or _ typed by the user matches
        // itself and doesn't act as a wildcard.
        if (query.Length > 0) filter.Add(NexusStore.Where("Body", "%" + EscapeLike(query) + "%"));
        if (input.ChannelId is Guid only)
        {
            // A named channel is checked for read access up front, so an unreadable channel fails
            // instead of quietly returning nothing.
            await RequireReadAccess(await GetChannelOrThrow(only), userId);
            filter.Add(NexusStore.Where("Channel", only));
        }
        if (input.AuthorId is Guid author) filter.Add(NexusStore.Where("CreatedBy", author));
        if (input.Before is DateTime b) filter.Add(NexusStore.Where("CreatedOn", b.ToUniversalTime(), AttributeCondition.LessThan));
        if (input.After is DateTime a) filter.Add(NexusStore.Where("CreatedOn", a.ToUniversalTime(), AttributeCondition.GreaterThan));
        foreach (string has in input.Has ?? new())
        {
            // "link" matches any body containing http, and "file" matches rows whose Attachments
            // JSON has a MediaId; other has values add no condition.
            if (has == "link") filter.Add(NexusStore.Where("Body", "%http%"));
            else if (has == "file") filter.Add(NexusStore.Where("Attachments", "%MediaId%"));
        }
        // "thread" in Is can't be expressed as a stored condition here, so it is applied after the
        // fetch along with the channel check.
        if (input.Is?.Contains("pinned") == true) filter.Add(NexusStore.Where("IsPinned", true));
        await AddHistoryCutoff(filter);

        // Results are kept to the channels the user can read.
        HashSet<Guid> readable = await ReadableChannelIds(userId);
        // Four times the limit is fetched because later steps drop rows from unreadable channels
        // and non-replies. With limit 20, 80 rows are read and at most 20 returned, so a page can
        // come back short even when more matches exist.
        List<NexusRecord> found = (await _store.Find(Messages, filter, null, "CreatedOn", limit * 4))
            .Where(m => readable.Contains(m.GetGuid("Channel") ?? Guid.Empty))
            .Where(m => input.Is?.Contains("thread") != true || m.GetGuid("ParentId") != null)
            .Take(limit).ToList();
        return Success.SEARCH_RESULTS.GetAPIResult(await ToMessageDtos(found));
    });

    /// <summary>
    /// Backslashes are doubled first so the escapes added for % and _ are not escaped again;
    /// "50%_off" becomes "50\%\_off".
    /// </summary>
    private static string EscapeLike(string text) => text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

    /// <summary>The user's channels plus the organization's public ones.</summary>
    private async Task<HashSet<Guid>> ReadableChannelIds(Guid userId)
    {
        // Every channel the user holds a membership row in, whatever its kind or privacy, counts
        // as readable.
        HashSet<Guid> ids = (await _store.Find(Members, [NexusStore.Where("User", userId)]))
            .Select(m => m.GetGuid("Channel") ?? Guid.Empty).ToHashSet();
        // Non-private rows of kind Channel are added as well; private channels and other kinds
        // count only through a membership.
        foreach (NexusRecord channel in await _store.Find(Channels, [NexusStore.Where("IsPrivate", false), NexusStore.Where("Kind", NexusChannelKinds.Channel)]))
            ids.Add(channel.Id);
        return ids;
    }

    #endregion

    #region Posting

    public Task<APIResult> SendMessage(object obj) => Execute(async () =>
    {
        SendMessageModel input = Input<SendMessageModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        // Posting rights and the rate limit are checked before any input is validated, so even a
        // rejected message counts against them only when RequireRateLimit does so.
        await RequirePoster(channel, userId);
        RequireRateLimit(userId);

        string body = (input.Body ?? "").Trim();
        List<AttachmentDto> attachments = input.Attachments ?? new();
        // A message needs text or at least one attachment; whitespace alone counts as empty after
        // the trim.
        if (body.Length == 0 && attachments.Count == 0) throw Fail(Errors.MESSAGE_EMPTY);
        if (body.Length > NexusAppConstants.MaxMessageLength) throw Fail(Errors.MESSAGE_TOO_LONG);
        NexusPlanLimits plan = await GetPlan();
        // The attachment cap is the smaller of the plan's limit and the fixed MaxAttachments.
        if (attachments.Count > Math.Min(plan.MaxAttachmentsPerMessage, NexusAppConstants.MaxAttachments)) throw Fail(Errors.TOO_MANY_ATTACHMENTS);
        if (attachments.Any(a => a.MediaId == Guid.Empty)) throw Fail(Errors.NO_FILE);
        // The byte limit is computed in long: a plan of 2048 MB gives 2,147,483,648 bytes, one
        // past int.MaxValue.
        if (attachments.Any(a => a.Size > plan.MaxAttachmentMb * 1024L * 1024L)) throw Fail(Errors.FILE_TOO_LARGE);

        if (input.ParentId is Guid parentId && parentId != Guid.Empty)
        {
            NexusRecord? parent = await _store.GetById(Messages, parentId);
            // A reply's parent must exist, be in the same channel, be live and be top-level
            // itself, so threads are only ever one level deep.
            if (parent is null || parent.GetGuid("Channel") != channel.Id || parent.GetBool("IsDeleted") || parent.GetGuid("ParentId") != null)
                throw Fail(Errors.INVALID_THREAD_PARENT);
        }

        // A resent message (same ClientId) answers the one already stored.
        if (!string.IsNullOrWhiteSpace(input.ClientId)
            && await _store.FindOne(Messages, [NexusStore.Where("Channel", channel.Id), NexusStore.Where("ClientId", input.ClientId), NexusStore.Where("CreatedBy", userId)]) is NexusRecord sent)
            return Success.MESSAGE_SENT.GetAPIResult((await ToMessageDtos([sent]))[0]);

        // The Attachments column is written only when there are attachments, so a text-only
        // message leaves it unset, which EditMessage reads as having none.
        Dictionary<string, object?> extra = attachments.Count > 0 ? new() { ["Attachments"] = Json(attachments) } : new();
        // A ParentId of Guid.Empty is treated as no parent, the same rule as in the check above.
        MessageDto message = await PostMessage(channel, userId, body, input.ParentId is Guid p && p != Guid.Empty ? p : null, extra, input.ClientId);
        return Success.MESSAGE_SENT.GetAPIResult(message);
    });

    public Task<APIResult> ShareToConversation(object obj) => Execute(async () =>
    {
        ShareToConversationModel input = Input<ShareToConversationModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        await RequirePoster(channel, userId);
        string comment = (input.Comment ?? "").Trim();
        if (comment.Length > NexusAppConstants.MaxMessageLength) throw Fail(Errors.MESSAGE_TOO_LONG);
        // A share needs a card or a comment; a comment alone posts as a plain message.
        if (input.Card is null && comment.Length == 0) throw Fail(Errors.MESSAGE_EMPTY);
        if (input.Card is not null) ValidateCard(input.Card);

        Dictionary<string, object?> extra = input.Card is null ? new() : new() { ["Card"] = Json(input.Card) };
        MessageDto message = await PostMessage(channel, userId, comment, null, extra, input.ClientId);
        return Success.SHARED_TO_CONVERSATION.GetAPIResult(message);
    });

    private static void ValidateCard(CardDto card)
    {
        static bool Link(string? url) => !string.IsNullOrWhiteSpace(url) && url.Length <= NexusAppConstants.MaxLinkUrlLength
            && (url.StartsWith('/') || (Uri.TryCreate(url, UriKind.Absolute, out Uri? u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)));
        // The title is required; the subtitle shares the title's length limit, and fields and data
        // are checked for count and per-entry length, with null collections counting as empty.
        bool valid = !string.IsNullOrWhiteSpace(card.Title) && card.Title.Length <= NexusAppConstants.MaxCardTitleLength
            && Link(card.Url)
            && (card.Subtitle?.Length ?? 0) <= NexusAppConstants.MaxCardTitleLength
            && (card.Fields?.Count ?? 0) <= NexusAppConstants.MaxCardFields
            && (card.Fields ?? new()).All(f => f.Label.Length <= NexusAppConstants.MaxCardFieldLength && f.Value.Length <= NexusAppConstants.MaxCardFieldLength)
            && (card.Data?.Count ?? 0) <= NexusAppConstants.MaxCardDataKeys
            && (card.Data ?? new()).Values.All(v => (v?.Length ?? 0) <= NexusAppConstants.MaxCardDataValueLength);
        if (!valid) throw Fail(Errors.INVALID_CARD);
    }

    public Task<APIResult> ForwardMessage(object obj) => Execute(async () =>
    {
        ForwardMessageModel input = Input<ForwardMessageModel>(obj);
        Guid userId = await GetCurrentUserId();
        // The plan must allow forwarding before the source message is even looked up.
        RequireFeature((await GetPlan()).ForwardMessages);
        (NexusRecord source, NexusRecord from) = await ReadableMessage(input.MessageId, userId);
        NexusRecord target = await GetChannelOrThrow(input.ToChannelId);
        await RequirePoster(target, userId);
        string comment = (input.Comment ?? "").Trim();
        if (comment.Length > NexusAppConstants.MaxForwardCommentLength) throw Fail(Errors.MESSAGE_TOO_LONG);

        // The source is shaped first so the forward stores the author name, body and attachments
        // as they are now; the copy is saved as JSON in the new row, so later edits or deletion of
        // the source don't change it.
        MessageDto original = (await ToMessageDtos([source]))[0];
        ForwardedFromDto forwarded = new()
        {
            MessageId = original.Id,
            ChannelId = from.Id,
            ChannelName = IsDirect(from) ? "" : from.GetString("Name") ?? "",
            IsDirect = IsDirect(from),
            AuthorId = original.AuthorId,
            AuthorName = original.AuthorName,
            Body = original.Body,
            Attachments = original.Attachments,
            CreatedOn = original.CreatedOn,
        };
        // A forward is always top-level and carries no ClientId, so a resent forward is not
        // matched to the earlier one as SendMessage does.
        MessageDto message = await PostMessage(target, userId, comment, null, new() { ["ForwardedFrom"] = Json(forwarded) }, null);
        return Success.MESSAGE_FORWARDED.GetAPIResult(message);
    });

    /// <summary>
    /// Stores a message and does what follows a post: the channel's and the thread's last
    /// activity, the author's read mark, the realtime event, pushes and keyword workflows.
    /// </summary>
    private async Task<MessageDto> PostMessage(NexusRecord channel, Guid authorId, string body, Guid? parentId,
        Dictionary<string, object?> extra, string? clientId, bool runWorkflows = true)
    {
        // The extra fields are copied first and the fixed columns set after, so extra can add
        // Attachments, Card, Event or ForwardedFrom but can't override Channel, Body or the flags.
        Dictionary<string, object?> row = new(extra)
        {
            ["Channel"] = channel.Id,
            ["Body"] = body,
            ["ClientId"] = clientId,
            ["ParentId"] = parentId,
            ["IsDeleted"] = false,
            ["IsPinned"] = false,
            ["ReplyCount"] = 0,
        };
        Guid id = await _store.Insert(Messages, row, authorId);
        // The row is read back so CreatedOn is the store's own timestamp; that time is then used
        // for the thread, the channel and the read mark alike.
        NexusRecord stored = await _store.GetById(Messages, id) ?? throw Fail(Errors.MESSAGE_NOT_FOUND);
        DateTime at = stored.GetDate("CreatedOn") ?? DateTime.UtcNow;

        if (parentId is Guid p && await _store.GetById(Messages, p) is NexusRecord parent)
        {
            // The author moves to the end of the reply-user list, which keeps the ten most recent.
            // For [A, B, C] and author B the result is [A, C, B].
            List<Guid> repliers = (Parse<List<Guid>>(parent.GetString("ReplyUsers")) ?? new()).Where(u => u != authorId).Append(authorId).TakeLast(10).ToList();
            // ReplyCount is read through IntOf, so a missing value starts the count at 0.
            await _store.Update(Messages, p, new() { ["ReplyCount"] = IntOf(parent, "ReplyCount") + 1, ["LastReplyAt"] = at, ["ReplyUsers"] = Json(repliers) });
        }
        else if (!row.ContainsKey("Event") || row["Event"] is null)
        {
            // The preview uses the same text as a push, built from the body, card and attachments
            // just stored, and is cut to MessagePreviewLength characters.
            string preview = PushText(new MessageDto { Body = body, Card = Parse<CardDto>(row.GetValueOrDefault("Card") as string), Attachments = Parse<List<AttachmentDto>>(row.GetValueOrDefault("Attachments") as string) ?? new() });
            await _store.Update(Channels, channel.Id, new()
            {
                ["LastMessageAt"] = at,
                ["LastMessagePreview"] = preview.Length > NexusAppConstants.MessagePreviewLength ? preview[..NexusAppConstants.MessagePreviewLength] : preview,
                ["LastMessageBy"] = authorId,
            });
        }
        // The author's read mark moves to the new message's time so their own post never shows as
        // unread; non-members such as posters in public channels have no mark to move.
        if (await GetMembership(channel.Id, authorId) is NexusRecord membership)
            await _store.Update(Members, membership.Id, new() { ["LastReadAt"] = at });

        MessageDto message = (await ToMessageDtos([stored]))[0];
        // The realtime event goes out before pushes, so clients get the message even if notifying
        // fails.
        await PublishToChannel(channel.Id, NexusEvents.MessageCreated, message);
        try
        {
            // A push failure is logged and swallowed so the message still counts as sent.
            await NotifyMembers(message);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Nexus: push for {Message} failed", message.Id);
        }
        // Keyword workflows skip event lines and calls with runWorkflows false, which PostEvent
        // uses.
        if (runWorkflows && message.Event is null) await RunKeywordWorkflows(channel, message);
        return message;
    }

    /// <summary>Records a join, leave, rename and the like as an event line in the channel.</summary>
    private async Task PostEvent(NexusRecord channel, Guid actorId, string type, Dictionary<string, string>? data = null)
    {
        // Event lines have an empty body and no parent or ClientId, carry the event type and its
        // data as JSON, and never start workflows.
        await PostMessage(channel, actorId, "", null,
            new() { ["Event"] = Json(new ChannelEventDto { Type = type, Data = data ?? new() }) }, null, false);
    }

    #endregion

    #region Changing

    public Task<APIResult> EditMessage(object obj) => Execute(async () =>
    {
        EditMessageModel input = Input<EditMessageModel>(obj);
        Guid userId = await GetCurrentUserId();
        (NexusRecord message, NexusRecord channel) = await ReadableMessage(input.MessageId, userId);
        RequireNotArchived(channel);
        // Only the author may edit, and event lines can't be edited by anyone.
        if (message.GetGuid("CreatedBy") != userId || message.GetString("Event") is { Length: > 0 }) throw Fail(Errors.NOT_MESSAGE_AUTHOR);
        string body = (input.Body ?? "").Trim();
        // An empty body is allowed only when the message has attachments, so a text-only message
        // can't be edited down to nothing.
        if (body.Length == 0 && string.IsNullOrEmpty(message.GetString("Attachments"))) throw Fail(Errors.MESSAGE_EMPTY);
        if (body.Length > NexusAppConstants.MaxMessageLength) throw Fail(Errors.MESSAGE_TOO_LONG);
        // An unchanged body returns the current message without touching EditedAt or the history,
        // so it isn't counted as an edit.
        if (body == (message.GetString("Body") ?? "")) return Success.MESSAGE_UPDATED.GetAPIResult((await ToMessageDtos([message]))[0]);

        // The replaced text joins the history, which keeps as many versions as the plan allows.
        int keep = Math.Min((await GetPlan()).EditHistoryVersions, NexusAppConstants.MaxEditHistory);
        // The replaced version is stamped with the time it became current: its last EditedAt, or
        // CreatedOn for the first edit.
        List<EditVersionDto> history = Parse<List<EditVersionDto>>(message.GetString("EditHistory")) ?? new();
        history.Add(new EditVersionDto { Body = message.GetString("Body") ?? "", At = message.GetDate("EditedAt") ?? message.GetDate("CreatedOn") ?? DateTime.UtcNow });
        // TakeLast keeps the newest versions. With keep 3 and three stored, the oldest is dropped;
        // with keep 0 no history is kept, though EditedAt is still set.
        history = keep > 0 ? history.TakeLast(keep).ToList() : new();

        await _store.Update(Messages, message.Id, new()
        {
            ["Body"] = body,
            ["EditedAt"] = DateTime.UtcNow,
            ["EditHistory"] = Json(history),
        });
        // The row is read again so the published copy carries the new body and edit count; the old
        // row is used only if the reread finds nothing.
        MessageDto updated = (await ToMessageDtos([await _store.GetById(Messages, message.Id) ?? message]))[0];
        await PublishToChannel(channel.Id, NexusEvents.MessageUpdated, updated);
        return Success.MESSAGE_UPDATED.GetAPIResult(updated);
    });

    /// <summary>The kept versions replaced so far; an edited message counts at least one.</summary>
    private static int EditCount(NexusRecord message)
    {
        // Unedited messages count 0; an edited one counts its kept versions but at least 1, so an
        // edit under a plan that keeps no history still shows as edited.
        return message.GetDate("EditedAt") is null ? 0 : Math.Max(1, (Parse<List<EditVersionDto>>(message.GetString("EditHistory")) ?? new()).Count);
    }

    public Task<APIResult> DeleteMessage(object obj) => Execute(async () =>
    {
        MessageIdModel input = Input<MessageIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        (NexusRecord message, NexusRecord channel) = await ReadableMessage(input.MessageId, userId);
        // The author or the channel's owner may delete.
        if (message.GetGuid("CreatedBy") != userId && !await IsChannelOwner(channel, userId)) throw Fail(Errors.NOT_MESSAGE_AUTHOR);
        // Deletion is soft: the row stays with IsDeleted set and every content column cleared, so
        // readers drop it and nothing of the text remains; it is unpinned so it no longer counts
        // toward the pin limit.
        await _store.Update(Messages, message.Id, new()
        {
            ["Body"] = "",
            ["Attachments"] = null,
            ["Card"] = null,
            ["Poll"] = null,
            ["Reactions"] = null,
            ["EditHistory"] = null,
            ["IsPinned"] = false,
            ["IsDeleted"] = true,
        });
        // A deleted reply lowers its parent's ReplyCount, floored at 0.
        if (message.GetGuid("ParentId") is Guid parentId && await _store.GetById(Messages, parentId) is NexusRecord parent)
            await _store.Update(Messages, parentId, new() { ["ReplyCount"] = Math.Max(0, IntOf(parent, "ReplyCount") - 1) });
        // Only the id is published, since the content is gone.
        await PublishToChannel(channel.Id, NexusEvents.MessageDeleted, new { message.Id });
        return Success.MESSAGE_DELETED.GetAPIResult(new { message.Id });
    });

    public Task<APIResult> ToggleReaction(object obj) => Execute(async () =>
    {
        ToggleReactionModel input = Input<ToggleReactionModel>(obj);
        Guid userId = await GetCurrentUserId();
        (NexusRecord message, NexusRecord channel) = await ReadableMessage(input.MessageId, userId);
        RequireNotArchived(channel);
        await RequireMembership(channel.Id, userId);
        string emoji = (input.Emoji ?? "").Trim();
        // A reaction is a non-empty string of at most MaxEmojiLength characters with no whitespace
        // inside.
        if (emoji.Length == 0 || emoji.Length > NexusAppConstants.MaxEmojiLength || emoji.Any(char.IsWhiteSpace)) throw Fail(Errors.INVALID_REACTION);

        List<ReactionDto> reactions = Parse<List<ReactionDto>>(message.GetString("Reactions")) ?? new();
        ReactionDto? reaction = reactions.FirstOrDefault(r => r.Emoji == emoji);
        // The call adds when the emoji is new on the message or the user hasn't used it yet, and
        // removes the user's reaction otherwise.
        bool added = reaction is null || !reaction.UserIds.Contains(userId);
        if (reaction is null)
        {
            // The reaction cap applies only when a new emoji would be added; joining an existing
            // one is always allowed.
            if (reactions.Count >= NexusAppConstants.MaxReactionsPerMessage) throw Fail(Errors.TOO_MANY_REACTIONS);
            reactions.Add(reaction = new ReactionDto { Emoji = emoji });
        }
        if (added) reaction.UserIds.Add(userId);
        else reaction.UserIds.Remove(userId);
        // A reaction left with no users is dropped, so removing the last vote removes the emoji
        // entirely.
        reactions.RemoveAll(r => r.UserIds.Count == 0);

        await _store.Update(Messages, message.Id, new() { ["Reactions"] = Json(reactions) });
        MessageDto updated = (await ToMessageDtos([await _store.GetById(Messages, message.Id) ?? message]))[0];
        await PublishToChannel(channel.Id, NexusEvents.MessageUpdated, updated);
        // Reaction workflows run only when a reaction is added, after the update has been
        // published.
        if (added) await RunReactionWorkflows(channel, updated, emoji, userId);
        return Success.REACTION_UPDATED.GetAPIResult(updated);
    });

    public Task<APIResult> TogglePin(object obj) => Execute(async () =>
    {
        TogglePinModel input = Input<TogglePinModel>(obj);
        Guid userId = await GetCurrentUserId();
        (NexusRecord message, NexusRecord channel) = await ReadableMessage(input.MessageId, userId);
        RequireNotArchived(channel);
        await RequireMembership(channel.Id, userId);
        // The call flips the current state: pinning a pinned message unpins it.
        bool pin = !message.GetBool("IsPinned");
        if (pin)
        {
            int pins = await _store.Count(Messages, [NexusStore.Where("Channel", channel.Id), NexusStore.Where("IsPinned", true), NexusStore.Where("IsDeleted", false)]);
            // The pin cap is the smaller of the plan's limit and MaxPinnedMessages, and is checked
            // only when pinning; unpinning always works.
            if (pins >= Math.Min((await GetPlan()).MaxPinsPerChannel, NexusAppConstants.MaxPinnedMessages)) throw Fail(Errors.TOO_MANY_PINS);
        }
        // Unpinning clears PinnedBy and PinnedAt, so GetPinned's ordering only ever sees pinned
        // rows.
        await _store.Update(Messages, message.Id, new()
        {
            ["IsPinned"] = pin,
            ["PinnedBy"] = pin ? userId : null,
            ["PinnedAt"] = pin ? DateTime.UtcNow : null,
        });
        MessageDto updated = (await ToMessageDtos([await _store.GetById(Messages, message.Id) ?? message]))[0];
        await PublishToChannel(channel.Id, NexusEvents.MessageUpdated, updated);
        return Success.PIN_UPDATED.GetAPIResult(updated);
    });

    #endregion

    #region Shaping

    /// <summary>
    /// Reads the value as text and parses it, so a missing or non-numeric value counts as 0.
    /// </summary>
    private static int IntOf(NexusRecord record, string key) => int.TryParse(record.GetString(key), out int n) ? n : 0;

    /// <summary>
    /// Builds the client view for a batch of rows in their given order, resolving every author and
    /// reply user in one directory call and the current user's saved messages in one query.
    /// </summary>
    private async Task<List<MessageDto>> ToMessageDtos(List<NexusRecord> rows)
    {
        if (rows.Count == 0) return new();
        // Without a signed-in user, me is Guid.Empty: nothing is marked saved and no poll vote
        // counts as theirs.
        Guid me = CurrentUserOrEmpty();
        List<Guid> people = rows.Select(r => r.GetGuid("CreatedBy") ?? Guid.Empty)
            .Concat(rows.SelectMany(r => Parse<List<Guid>>(r.GetString("ReplyUsers")) ?? new())).ToList();
        Dictionary<Guid, UserSummary> users = await _directory.Resolve(people);
        HashSet<Guid> saved = me == Guid.Empty ? new()
            : (await _store.Find(NexusAppCollections.Saved, [NexusStore.Where("User", me)]))
                .Select(s => s.GetGuid("Message") ?? Guid.Empty).ToHashSet();

        // Unknown users get an empty display name and no photo, so a missing directory entry never
        // fails the batch.
        PersonRefDto Person(Guid id) => new()
        {
            UserId = id,
            DisplayName = users.TryGetValue(id, out UserSummary? u) ? u.DisplayName : "",
            Photo = users.GetValueOrDefault(id)?.Photo,
        };

        return rows.Select(r =>
        {
            Guid author = r.GetGuid("CreatedBy") ?? Guid.Empty;
            string body = r.GetString("Body") ?? "";
            // Votes live in their own PollVotes column and are folded into the poll here, so the
            // counts always match the stored votes.
            PollDto? poll = Parse<PollDto>(r.GetString("Poll"));
            if (poll is not null) FillPoll(poll, Parse<Dictionary<string, List<Guid>>>(r.GetString("PollVotes")) ?? new(), me);
            return new MessageDto
            {
                Id = r.Id,
                ChannelId = r.GetGuid("Channel") ?? Guid.Empty,
                AuthorId = author,
                AuthorName = Person(author).DisplayName,
                AuthorPhoto = Person(author).Photo,
                Body = body,
                CreatedOn = r.GetDate("CreatedOn") ?? DateTime.UtcNow,
                EditedAt = r.GetDate("EditedAt"),
                IsDeleted = r.GetBool("IsDeleted"),
                ClientId = r.GetString("ClientId"),
                ParentId = r.GetGuid("ParentId"),
                ReplyCount = IntOf(r, "ReplyCount"),
                LastReplyAt = r.GetDate("LastReplyAt"),
                ReplyUsers = (Parse<List<Guid>>(r.GetString("ReplyUsers")) ?? new()).TakeLast(NexusAppConstants.ThreadReplyUsersShown).Select(Person).ToList(),
                IsPinned = r.GetBool("IsPinned"),
                PinnedBy = r.GetGuid("PinnedBy"),
                PinnedAt = r.GetDate("PinnedAt"),
                MentionsAll = Regex.IsMatch(body, @"(^|\s)@(channel|everyone)\b"),
                MentionsHere = Regex.IsMatch(body, @"(^|\s)@here\b"),
                Reactions = Parse<List<ReactionDto>>(r.GetString("Reactions")) ?? new(),
                Mentions = MentionToken.Matches(body).Select(m => Guid.Parse(m.Groups[2].Value)).Distinct().ToList(),
                Attachments = Parse<List<AttachmentDto>>(r.GetString("Attachments")) ?? new(),
                Poll = poll,
                Card = Parse<CardDto>(r.GetString("Card")),
                Event = Parse<ChannelEventDto>(r.GetString("Event")),
                AppName = r.GetString("AppName"),
                AppIcon = r.GetString("AppIcon"),
                EditCount = EditCount(r),
                ForwardedFrom = Parse<ForwardedFromDto>(r.GetString("ForwardedFrom")),
                IsSaved = saved.Contains(r.Id),
            };
        }).ToList();
    }

    /// <summary>Counts the votes into the options; voters stay hidden on an anonymous poll.</summary>
    private static void FillPoll(PollDto poll, Dictionary<string, List<Guid>> votes, Guid me)
    {
        foreach (PollOptionDto option in poll.Options)
        {
            List<Guid> voters = votes.GetValueOrDefault(option.Id) ?? new();
            option.Votes = voters.Count;
            // Voter ids are hidden on an anonymous poll, while the counts still show.
            option.VoterIds = poll.Anonymous ? null : voters;
        }
        // TotalVoters counts people, not votes: with A voting for options 1 and 2 and B for option
        // 1, option 1 has 2 votes, option 2 has 1, and TotalVoters is 2.
        poll.TotalVoters = votes.Values.SelectMany(v => v).Distinct().Count();
        poll.MyVotes = votes.Where(v => v.Value.Contains(me)).Select(v => v.Key).ToList();
        // A poll whose ClosesAt has passed is shown closed, even if the stored Closed flag was
        // never set.
        if (poll.ClosesAt is DateTime closes && closes <= DateTime.UtcNow) poll.Closed = true;
    }

    #endregion
}
