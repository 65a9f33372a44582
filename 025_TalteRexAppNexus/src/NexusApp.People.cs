/*
 * People and personal items: finding people, the caller's own profile and status, presence,
 * do-not-disturb, profiles; saved messages with their reminders and free reminders; polls; and
 * the activity feed (mentions, replies in the caller's threads, direct messages).
 */
using System.Text.Json;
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
    /// Handles the caller's people lookups, profile and status, saved items and reminders, polls
    /// and activity feed, and every public method resolves the caller before doing anything else.
    /// Presence, custom status and do-not-disturb all live on one status row per user, written
    /// through SaveStatus and read back through Status.Of, which applies expiry when the row is
    /// read. Bookmarks and free reminders share the Saved collection: a row with a Message id is a
    /// bookmark, and a row with only Text is a free reminder. A poll is JSON stored on a message
    /// row, and each change is republished to the channel as a message update. The activity feed is
    /// built on each call by scanning recent messages in every channel the caller belongs to.
    /// </summary>
    private const string Saved = NexusAppCollections.Saved;

    #region People, status and presence

    /// <summary>
    /// The caller's id is awaited but not used; the search itself does not depend on who asks.
    /// </summary>
    public Task<APIResult> SearchPeople(object obj) => Execute(async () =>
    {
        SearchPeopleModel input = Input<SearchPeopleModel>(obj);
        await GetCurrentUserId();
        // A null limit means the maximum. With a maximum of 50, for example, a request for 0
        // becomes 1 and a request for 500 becomes 50.
        int limit = Math.Clamp(input.Limit ?? NexusAppConstants.MaxPeopleResults, 1, NexusAppConstants.MaxPeopleResults);
        List<UserSummary> users = await _directory.Search((input.Query ?? "").Trim(), limit);
        return Success.PEOPLE_LOADED.GetAPIResult(users.Select(u => new PersonRefDto { UserId = u.Id, DisplayName = u.DisplayName, Photo = u.Photo }).ToList());
    });

    /// <summary>
    /// A user missing from the directory still gets a result, with an empty username and display
    /// name and no photo.
    /// </summary>
    public Task<APIResult> GetMe(object obj) => Execute(async () =>
    {
        Guid userId = await GetCurrentUserId();
        UserSummary? me = await _directory.Get(userId);
        // Presence is touched before the status row is read, so on a user's first call SaveStatus
        // has just created the row and Status is non-null.
        await TouchPresence(userId);
        NexusRecord? status = await GetStatusRow(userId);
        return Success.PROFILE_LOADED.GetAPIResult(new MeDto
        {
            Id = userId,
            Username = me?.Username ?? "",
            DisplayName = me?.DisplayName ?? "",
            Photo = me?.Photo,
            IsAdmin = await IsWorkspaceAdmin(userId),
            Status = status is null ? null : Status.Of(status.All),
        });
    });

    public Task<APIResult> GetProfile(object obj) => Execute(async () =>
    {
        UserIdModel input = Input<UserIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        UserSummary user = await _directory.Get(input.UserId) ?? throw Fail(Errors.USER_NOT_FOUND);
        NexusRecord? status = await GetStatusRow(user.Id);
        // These are the channel ids of the caller's memberships. They are kept in a set so the
        // target's memberships can be filtered against them.
        HashSet<Guid> mine = (await _store.Find(Members, [NexusStore.Where("User", userId)])).Select(m => m.GetGuid("Channel") ?? Guid.Empty).ToHashSet();
        // Keeps the target's channels that the caller also belongs to. The list follows the order
        // of the target's membership rows.
        List<Guid> shared = (await _store.Find(Members, [NexusStore.Where("User", user.Id)]))
            .Select(m => m.GetGuid("Channel") ?? Guid.Empty).Where(mine.Contains).ToList();
        return Success.PROFILE_LOADED.GetAPIResult(new ProfileDto
        {
            UserId = user.Id,
            Username = user.Username,
            DisplayName = user.DisplayName,
            Photo = user.Photo,
            Online = IsOnline(status),
            Status = status is null ? null : Status.Of(status.All),
            SharedChannelIds = shared,
        });
    });

    /// <summary>
    /// A user counts as online only with a LastSeenAt inside PresenceWindow and Away not set. With
    /// a five-minute window, for example, being seen three minutes ago counts as online and six
    /// minutes ago does not. A missing row counts as offline.
    /// </summary>
    private static bool IsOnline(NexusRecord? status) =>
        status?.GetDate("LastSeenAt") is DateTime seen && DateTime.UtcNow - seen < NexusAppConstants.PresenceWindow && !status.GetBool("Away");

    /// <summary>Marks the user seen now; the presence window counts from here.</summary>
    private Task TouchPresence(Guid userId) => SaveStatus(userId, new() { ["LastSeenAt"] = DateTime.UtcNow });

    /// <summary>
    /// Asking for others' presence also marks the caller as seen.
    /// </summary>
    public Task<APIResult> GetPresence(object obj) => Execute(async () =>
    {
        UserIdsModel input = Input<UserIdsModel>(obj);
        Guid userId = await GetCurrentUserId();
        await TouchPresence(userId);
        // Empty ids and duplicates are dropped before the cap, so MaxUsersPerLookup counts
        // distinct real users.
        List<Guid> ids = (input.UserIds ?? new()).Where(id => id != Guid.Empty).Distinct().Take(NexusAppConstants.MaxUsersPerLookup).ToList();
        // The query is skipped when no ids remain. Users without a status row appear in neither
        // returned list.
        List<NexusRecord> rows = ids.Count == 0 ? new()
            : await _store.Find(UserStatus, [NexusStore.Where("User", ids.ToArray(), AttributeCondition.Includes)]);
        return Success.PRESENCE_LOADED.GetAPIResult(new PresenceDto
        {
            Online = rows.Where(IsOnline).Select(r => r.GetGuid("User") ?? Guid.Empty).ToList(),
            Statuses = rows.Select(r => Status.Of(r.All)).ToList(),
        });
    });

    public Task<APIResult> SetMyStatus(object obj) => Execute(async () =>
    {
        SetMyStatusModel input = Input<SetMyStatusModel>(obj);
        Guid userId = await GetCurrentUserId();
        // Text and emoji that are blank or whitespace become null, so sending them empty clears
        // them. The length limits are checked after trimming.
        string? text = string.IsNullOrWhiteSpace(input.Text) ? null : input.Text.Trim();
        string? emoji = string.IsNullOrWhiteSpace(input.Emoji) ? null : input.Emoji.Trim();
        if ((text?.Length ?? 0) > NexusAppConstants.MaxStatusTextLength || (emoji?.Length ?? 0) > NexusAppConstants.MaxEmojiLength)
            throw Fail(Errors.STATUS_TOO_LONG);
        // All four status fields are written on every call, so a field left out of the request is
        // cleared. Setting a status also counts as being seen.
        await SaveStatus(userId, new()
        {
            ["Emoji"] = emoji,
            ["Text"] = text,
            ["ExpiresAt"] = input.ExpiresAt?.ToUniversalTime(),
            ["Away"] = input.Away,
            ["LastSeenAt"] = DateTime.UtcNow,
        });
        // The row is read back so the reply goes through Status.Of. The null-forgiving operator
        // relies on SaveStatus having just written the row.
        UserStatusDto status = Status.Of((await GetStatusRow(userId))!.All);
        await Publish(NexusTopics.User(userId), NexusEvents.StatusUpdated, Guid.Empty, status);
        return Success.STATUS_UPDATED.GetAPIResult(status);
    });

    /// <summary>Sets do-not-disturb until a time and/or a weekly window; nothing set clears it.</summary>
    public Task<APIResult> SetDnd(object obj) => Execute(async () =>
    {
        SetDndModel input = Input<SetDndModel>(obj);
        Guid userId = await GetCurrentUserId();
        // Do-not-disturb is gated by the workspace plan before any input is checked.
        RequireFeature((await GetPlan()).DoNotDisturb);
        DateTime? until = input.Until?.ToUniversalTime();
        // A null Until is allowed, meaning no timed DND; an Until at or before now is rejected.
        if (until is DateTime u && u <= DateTime.UtcNow) throw Fail(Errors.INVALID_DND);
        string? start = null, end = null, zone = null;
        List<int>? days = null;
        // A weekly window is set up only when Start or End is given. Once it is, both must
        // normalise to valid clock times.
        if (input.Start is not null || input.End is not null)
        {
            start = NormalizeClock(input.Start);
            end = NormalizeClock(input.End);
            zone = string.IsNullOrWhiteSpace(input.TimeZone) ? "UTC" : input.TimeZone.Trim();
            // Days default to the whole week, then are de-duplicated and sorted. The values follow
            // DayOfWeek numbering, where 0 is Sunday.
            days = (input.Days ?? [0, 1, 2, 3, 4, 5, 6]).Distinct().OrderBy(d => d).ToList();
            // A window is rejected when either end is unreadable, when it has zero length, when
            // the zone is unknown, or when a day lies outside 0 to 6.
            if (start is null || end is null || start == end || FindZone(zone) is null || days.Count == 0 || days.Any(d => d is < 0 or > 6))
                throw Fail(Errors.INVALID_DND);
        }
        // Every DND field is overwritten, so a window left out clears the old one and Until and a
        // window can be stored together. Days are stored as JSON text.
        await SaveStatus(userId, new()
        {
            ["DndUntil"] = until,
            ["DndStart"] = start,
            ["DndEnd"] = end,
            ["DndTimeZone"] = zone,
            ["DndDays"] = days is null ? null : Json(days),
        });
        UserStatusDto status = Status.Of((await GetStatusRow(userId))!.All);
        await Publish(NexusTopics.User(userId), NexusEvents.StatusUpdated, Guid.Empty, status);
        return Success.DND_UPDATED.GetAPIResult(status);
    });

    #endregion

    #region Saved items and reminders

    public Task<APIResult> ToggleSaved(object obj) => Execute(async () =>
    {
        MessageIdModel input = Input<MessageIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        (NexusRecord message, _) = await ReadableMessage(input.MessageId, userId);
        NexusRecord? saved = await _store.FindOne(Saved, [NexusStore.Where("User", userId), NexusStore.Where("Message", message.Id)]);
        if (saved is not null)
        {
            // Unsaving deletes the whole row, so any reminder set on that message goes with it.
            await _store.Delete(Saved, saved.Id);
            return Success.SAVED_UPDATED.GetAPIResult(new { MessageId = message.Id, IsSaved = false });
        }
        // A new bookmark goes through SaveItem so the saved-items quota applies.
        await SaveItem(userId, message.Id, null, null);
        return Success.SAVED_UPDATED.GetAPIResult(new { MessageId = message.Id, IsSaved = true });
    });

    /// <summary>
    /// The quota is the lower of the plan's MaxSavedPerUser and MaxSavedItems, and it counts
    /// bookmarks and free reminders together. With a plan limit of 100 and a constant of 500, for
    /// example, 100 existing rows block the next insert. New rows start with Reminded false.
    /// </summary>
    private async Task<Guid> SaveItem(Guid userId, Guid? messageId, string? text, DateTime? remindAt)
    {
        int count = await _store.Count(Saved, [NexusStore.Where("User", userId)]);
        if (count >= Math.Min((await GetPlan()).MaxSavedPerUser, NexusAppConstants.MaxSavedItems)) throw Fail(Errors.TOO_MANY_SAVED);
        return await _store.Insert(Saved, new() { ["User"] = userId, ["Message"] = messageId, ["Text"] = text, ["RemindAt"] = remindAt, ["Reminded"] = false }, userId);
    }

    public Task<APIResult> SetReminder(object obj) => Execute(async () =>
    {
        SetReminderModel input = Input<SetReminderModel>(obj);
        Guid userId = await GetCurrentUserId();
        RequireFeature((await GetPlan()).Reminders);
        // A null RemindAt is allowed: on an existing saved row it clears the reminder, and on a
        // new one it just saves the message.
        DateTime? at = input.RemindAt?.ToUniversalTime();
        if (at is DateTime when && when <= DateTime.UtcNow) throw Fail(Errors.INVALID_REMINDER);
        (NexusRecord message, _) = await ReadableMessage(input.MessageId, userId);
        NexusRecord? saved = await _store.FindOne(Saved, [NexusStore.Where("User", userId), NexusStore.Where("Message", message.Id)]);
        if (saved is null) await SaveItem(userId, message.Id, null, at);
        else await _store.Update(Saved, saved.Id, new() { ["RemindAt"] = at, ["Reminded"] = false });
        return Success.SAVED_UPDATED.GetAPIResult(new { MessageId = message.Id, IsSaved = true, RemindAt = at });
    });

    public Task<APIResult> RemindMe(object obj) => Execute(async () =>
    {
        RemindMeModel input = Input<RemindMeModel>(obj);
        Guid userId = await GetCurrentUserId();
        RequireFeature((await GetPlan()).Reminders);
        string text = (input.Text ?? "").Trim();
        // RemindAt is required for a free reminder. The text length is checked against the same
        // limit as a message body.
        DateTime at = input.RemindAt.ToUniversalTime();
        if (text.Length == 0 || text.Length > NexusAppConstants.MaxMessageLength || at <= DateTime.UtcNow) throw Fail(Errors.INVALID_REMINDER);
        Guid id = await SaveItem(userId, null, text, at);
        return Success.SAVED_UPDATED.GetAPIResult(new ReminderDto { Id = id, Text = text, RemindAt = at });
    });

    public Task<APIResult> GetSaved(object obj) => Execute(async () =>
    {
        Guid userId = await GetCurrentUserId();
        // Returns up to MaxSavedItems of the caller's rows, both bookmarks and free reminders,
        // sorted on CreatedOn.
        List<NexusRecord> rows = await _store.Find(Saved, [NexusStore.Where("User", userId)], null, "CreatedOn", NexusAppConstants.MaxSavedItems);
        return Success.SAVED_LOADED.GetAPIResult(await ToSavedItems(rows, userId));
    });

    /// <summary>Reminders whose time has come, each answered once.</summary>
    public Task<APIResult> GetDueReminders(object obj) => Execute(async () =>
    {
        Guid userId = await GetCurrentUserId();
        // Selects the caller's rows not yet reminded whose RemindAt is before now, sorted on
        // RemindAt and unpaged.
        List<NexusRecord> due = await _store.Find(Saved,
            [NexusStore.Where("User", userId), NexusStore.Where("Reminded", false), NexusStore.Where("RemindAt", DateTime.UtcNow, AttributeCondition.LessThan)],
            "RemindAt", null, Unpaged);
        // Each due row is flagged before the reply, so the next call does not return it again.
        foreach (NexusRecord row in due) await _store.Update(Saved, row.Id, new() { ["Reminded"] = true });
        return Success.REMINDERS_LOADED.GetAPIResult(await ToSavedItems(due, userId));
    });

    private async Task<List<SavedItemDto>> ToSavedItems(List<NexusRecord> rows, Guid userId)
    {
        // Each referenced message is loaded once, even when several rows point to it. Deleted
        // messages are left out.
        List<NexusRecord> messages = new();
        foreach (Guid id in rows.Select(r => r.GetGuid("Message")).OfType<Guid>().Distinct())
            if (await _store.GetById(Messages, id) is NexusRecord m && !m.GetBool("IsDeleted")) messages.Add(m);
        Dictionary<Guid, MessageDto> dtos = (await ToMessageDtos(messages)).ToDictionary(m => m.Id);
        return rows.Select(r =>
        {
            MessageDto? message = r.GetGuid("Message") is Guid id ? dtos.GetValueOrDefault(id) : new MessageDto
            {
                AuthorId = userId,
                Body = r.GetString("Text") ?? "",
                CreatedOn = r.GetDate("CreatedOn") ?? DateTime.UtcNow,
            };
            // Items whose message resolved to null are dropped, so bookmarks of deleted messages
            // disappear from the list.
            return message is null ? null : new SavedItemDto
            {
                SavedId = r.Id,
                Message = message,
                SavedOn = r.GetDate("CreatedOn") ?? DateTime.UtcNow,
                RemindAt = r.GetDate("RemindAt"),
                Reminded = r.GetBool("Reminded"),
            };
        }).OfType<SavedItemDto>().ToList();
    }

    #endregion

    #region Polls

    public Task<APIResult> CreatePoll(object obj) => Execute(async () =>
    {
        CreatePollModel input = Input<CreatePollModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        await RequirePoster(channel, userId);
        // The option limit is the lower of the plan's and the constant's. A plan value of 0 or
        // less turns the feature off.
        int maxOptions = Math.Min((await GetPlan()).MaxPollOptions, NexusAppConstants.MaxPollOptions);
        RequireFeature(maxOptions > 0);
        string question = (input.Question ?? "").Trim();
        // Options are trimmed and blank ones removed before counting. The duplicate check compares
        // them exactly, so "Yes" and "yes" are both allowed.
        List<string> options = (input.Options ?? new()).Select(o => o.Trim()).Where(o => o.Length > 0).ToList();
        if (question.Length == 0 || question.Length > NexusAppConstants.MaxPollQuestionLength
            || options.Count < 2 || options.Count > maxOptions || options.Distinct().Count() != options.Count
            || options.Any(o => o.Length > NexusAppConstants.MaxPollOptionLength)
            || (input.ClosesAt is DateTime closes && closes.ToUniversalTime() <= DateTime.UtcNow))
            throw Fail(Errors.INVALID_POLL);

        PollDto poll = new()
        {
            Question = question,
            Multiple = input.Multiple,
            Anonymous = input.Anonymous,
            ClosesAt = input.ClosesAt?.ToUniversalTime(),
            Options = options.Select((o, i) => new PollOptionDto { Id = (i + 1).ToString(), Text = o }).ToList(),
        };
        // The poll is posted as an ordinary message with an empty body, the poll JSON, and an
        // empty vote map.
        MessageDto message = await PostMessage(channel, userId, "", null, new() { ["Poll"] = Json(poll), ["PollVotes"] = "{}" }, input.ClientId);
        return Success.POLL_CREATED.GetAPIResult(message);
    });

    /// <summary>Replaces the caller's votes with the given options; none takes the vote back.</summary>
    public Task<APIResult> VotePoll(object obj) => Execute(async () =>
    {
        VotePollModel input = Input<VotePollModel>(obj);
        Guid userId = await GetCurrentUserId();
        (NexusRecord message, NexusRecord channel) = await ReadableMessage(input.MessageId, userId);
        // Being able to read the message is not enough to vote; the caller must also be a member
        // of the channel.
        await RequireMembership(channel.Id, userId);
        PollDto poll = Parse<PollDto>(message.GetString("Poll")) ?? throw Fail(Errors.POLL_NOT_FOUND);
        // A null ClosesAt makes the lifted comparison false, so such a poll closes only by
        // ClosePoll or by the channel being archived.
        if (poll.Closed || poll.ClosesAt <= DateTime.UtcNow || channel.GetBool("IsArchived")) throw Fail(Errors.POLL_CLOSED);
        List<string> chosen = (input.OptionIds ?? new()).Distinct().ToList();
        // Unknown option ids are rejected, and a single-choice poll takes at most one id. An empty
        // list is valid and withdraws the vote.
        if (chosen.Any(c => poll.Options.All(o => o.Id != c)) || (!poll.Multiple && chosen.Count > 1)) throw Fail(Errors.INVALID_POLL_VOTE);

        // The vote map links each option id to the ids of its voters. A missing or unreadable
        // value starts the map empty.
        Dictionary<string, List<Guid>> votes = Parse<Dictionary<string, List<Guid>>>(message.GetString("PollVotes")) ?? new();
        // The caller is removed from every option and then added back only to the chosen ones, so
        // a vote replaces the previous one. For example, a vote on "1" followed by a call with
        // ["2"] leaves the caller only under "2". Every option ends up with an entry, even when it
        // is empty.
        foreach (PollOptionDto option in poll.Options)
        {
            List<Guid> voters = votes.GetValueOrDefault(option.Id) ?? new();
            voters.Remove(userId);
            if (chosen.Contains(option.Id)) voters.Add(userId);
            votes[option.Id] = voters;
        }
        await _store.Update(Messages, message.Id, new() { ["PollVotes"] = Json(votes) });
        // The message is read again to build the published DTO, falling back to the in-memory row
        // when the read returns null.
        MessageDto updated = (await ToMessageDtos([await _store.GetById(Messages, message.Id) ?? message]))[0];
        await PublishToChannel(channel.Id, NexusEvents.MessageUpdated, updated);
        return Success.POLL_VOTED.GetAPIResult(updated);
    });

    public Task<APIResult> ClosePoll(object obj) => Execute(async () =>
    {
        MessageIdModel input = Input<MessageIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        (NexusRecord message, NexusRecord channel) = await ReadableMessage(input.MessageId, userId);
        PollDto poll = Parse<PollDto>(message.GetString("Poll")) ?? throw Fail(Errors.POLL_NOT_FOUND);
        // Only the poll's author may close it. Once closed, VotePoll rejects any further votes.
        if (message.GetGuid("CreatedBy") != userId) throw Fail(Errors.CANNOT_EDIT_POLL);
        if (poll.Closed) throw Fail(Errors.POLL_CLOSED);
        poll.Closed = true;
        await _store.Update(Messages, message.Id, new() { ["Poll"] = Json(poll) });
        MessageDto updated = (await ToMessageDtos([await _store.GetById(Messages, message.Id) ?? message]))[0];
        await PublishToChannel(channel.Id, NexusEvents.MessageUpdated, updated);
        return Success.POLL_CLOSED_BY_AUTHOR.GetAPIResult(updated);
    });

    #endregion

    #region Activity

    /// <summary>
    /// The last ActivityDays of what concerns the caller: mentions, replies in threads the caller
    /// started or joined, and direct messages from others; newest first.
    /// </summary>
    public Task<APIResult> GetActivity(object obj) => Execute(async () =>
    {
        Guid userId = await GetCurrentUserId();
        // The window is the last ActivityDays, measured back from now.
        DateTime since = DateTime.UtcNow.AddDays(-NexusAppConstants.ActivityDays);
        List<ActivityItemDto> items = new();
        foreach (NexusRecord membership in await _store.Find(Members, [NexusStore.Where("User", userId)]))
        {
            // A membership whose channel no longer exists is skipped.
            NexusRecord? channel = await _store.GetById(Channels, membership.GetGuid("Channel") ?? Guid.Empty);
            if (channel is null) continue;
            // Loads only live, ordinary messages, meaning not deleted and with no Event, created
            // after since, with at most MaxActivityPerChannel per channel.
            List<NexusRecord> rows = (await _store.Find(Messages,
                [NexusStore.Where("Channel", channel.Id), NexusStore.Where("IsDeleted", false), NexusStore.Where("Event", null!), NexusStore.Where("CreatedOn", since, AttributeCondition.GreaterThan)],
                null, "CreatedOn", NexusAppConstants.MaxActivityPerChannel)).ToList();
            // These are the roots of threads the caller took part in inside the window: the id of
            // the caller's own message, or its ParentId when it is a reply.
            HashSet<Guid> myThreads = rows.Where(r => r.GetGuid("CreatedBy") == userId)
                .Select(r => r.GetGuid("ParentId") ?? r.Id).ToHashSet();
            List<(NexusRecord Row, string Kind)> hits = new();
            // The caller's own messages are never listed. Each other message is classed at most
            // once, with mention first, then thread, then dm.
            foreach (NexusRecord row in rows.Where(r => r.GetGuid("CreatedBy") != userId))
            {
                string body = row.GetString("Body") ?? "";
                // A message counts as a mention when the caller's id appears as text anywhere in
                // its body, ignoring case.
                if (body.Contains(userId.ToString(), StringComparison.OrdinalIgnoreCase)) hits.Add((row, NexusActivityKinds.Mention));
                else if (row.GetGuid("ParentId") is Guid parent && myThreads.Contains(parent)) hits.Add((row, "thread"));
                else if (IsDirect(channel)) hits.Add((row, "dm"));
            }
            // The loop below pairs dtos[i] with hits[i], so it relies on ToMessageDtos returning
            // one DTO per row in the same order.
            List<MessageDto> dtos = await ToMessageDtos(hits.Select(h => h.Row).ToList());
            for (int i = 0; i < hits.Count; i++)
            {
                string? preview = null;
                // A preview is added only when the thread root is among the rows loaded for this
                // channel. Outside direct channels, the channel name is appended to it.
                if (hits[i].Kind == "thread" && rows.FirstOrDefault(r => r.Id == dtos[i].ParentId) is NexusRecord root)
                    preview = PushText(new MessageDto { Body = root.GetString("Body") ?? "" }) + (IsDirect(channel) ? "" : " · #" + channel.GetString("Name"));
                items.Add(new ActivityItemDto { Kind = hits[i].Kind, Message = dtos[i], At = dtos[i].CreatedOn, ThreadPreview = preview });
            }
        }
        // Items from all channels are merged, then sorted newest first and cut to
        // MaxActivityItems.
        return Success.ACTIVITY_LOADED.GetAPIResult(items.OrderByDescending(i => i.At).Take(NexusAppConstants.MaxActivityItems).ToList());
    });

    #endregion
}
