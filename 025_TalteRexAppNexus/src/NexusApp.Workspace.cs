/*
 * Workspace-wide parts: user groups (mention handles), custom emoji, channel insights, exports of
 * a channel or the whole workspace, the audit log, and the AI digest a channel can ask for.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Nexus.Constants;
using TalteRex.App.Nexus.Models;
using TalteRex.App.Nexus.Services;

namespace TalteRex.App.Nexus;

public partial class NexusApp
{
    private const string Groups = NexusAppCollections.Groups;

    #region Groups

    /// <summary>
    /// Loads every group with no paging, sorted by Handle. The caller's admin status is looked up
    /// once and passed to each ToGroupDto call, so CanEdit is worked out per group without
    /// repeating that check. Each group still makes its own directory lookup.
    /// </summary>
    public Task<APIResult> GetGroups(object obj) => Execute(async () =>
    {
        Guid userId = await GetCurrentUserId();
        List<NexusRecord> rows = await _store.Find(Groups, null, "Handle", null, Unpaged);
        bool admin = await IsWorkspaceAdmin(userId);
        List<GroupDto> groups = new();
        foreach (NexusRecord row in rows) groups.Add(await ToGroupDto(row, userId, admin));
        return Success.GROUPS_LOADED.GetAPIResult(groups);
    });

    /// <summary>
    /// MemberIds is stored as a JSON list, and a null or unparsable value gives an empty list. Ids
    /// the directory does not resolve still appear in Members, with an empty DisplayName and a null
    /// Photo. CanEdit follows the same creator-or-admin rule that SaveGroup and DeleteGroup
    /// enforce.
    /// </summary>
    private async Task<GroupDto> ToGroupDto(NexusRecord row, Guid userId, bool admin)
    {
        List<Guid> ids = Parse<List<Guid>>(row.GetString("MemberIds")) ?? new();
        Dictionary<Guid, UserSummary> people = await _directory.Resolve(ids);
        return new GroupDto
        {
            Id = row.Id,
            Handle = row.GetString("Handle") ?? "",
            Name = row.GetString("Name") ?? "",
            Description = row.GetString("Description"),
            MemberIds = ids,
            Members = ids.Select(id => new GroupMemberDto { UserId = id, DisplayName = people.GetValueOrDefault(id)?.DisplayName ?? "", Photo = people.GetValueOrDefault(id)?.Photo }).ToList(),
            CreatedBy = row.GetGuid("CreatedBy"),
            CanEdit = admin || row.GetGuid("CreatedBy") == userId,
        };
    }

    /// <summary>Creates a group (no Id) or changes one its author or an admin may edit.</summary>
    public Task<APIResult> SaveGroup(object obj) => Execute(async () =>
    {
        GroupDto input = Input<GroupDto>(obj);
        Guid userId = await GetCurrentUserId();
        bool admin = await IsWorkspaceAdmin(userId);
        NexusPlanLimits plan = await GetPlan();
        // An empty Id means create. A non-empty Id that matches no group throws GROUP_NOT_FOUND
        // instead of creating a new group.
        NexusRecord? existing = input.Id == Guid.Empty ? null : await _store.GetById(Groups, input.Id) ?? throw Fail(Errors.GROUP_NOT_FOUND);
        // Non-admins may change only groups they created. Admins may change any group.
        if (existing is not null && !admin && existing.GetGuid("CreatedBy") != userId) throw Fail(Errors.NOT_GROUP_EDITOR);

        // A handle is quote-stripped, lowercased, with spaces as underscores.
        string handle = Regex.Replace((input.Handle ?? "").Replace("\"", "").Replace("'", "").Trim().TrimStart('@').ToLowerInvariant(), @"\s+", "_");
        string name = (input.Name ?? "").Trim();
        // Example: "@Design Team" is trimmed, loses the leading @, is lowercased and has its space
        // replaced, giving "design_team", which passes. A one-letter handle fails the 2 to 40
        // length rule. The words channel, here and everyone are rejected even when the pattern
        // matches.
        if (!Regex.IsMatch(handle, @"^[\p{L}\p{N}_.-]{2,40}$") || handle is "channel" or "here" or "everyone") throw Fail(Errors.INVALID_GROUP_HANDLE);
        // The name is checked after trimming, so a name of only spaces counts as empty and is
        // rejected.
        if (name.Length == 0 || name.Length > NexusAppConstants.MaxGroupNameLength) throw Fail(Errors.INVALID_GROUP_NAME);
        // Any other group already holding this handle blocks the save. On create, existing?.Id is
        // null, so every match conflicts. On edit, keeping the group's own handle is allowed.
        if ((await _store.Find(Groups, [NexusStore.Where("Handle", handle)])).Any(g => g.Id != existing?.Id)) throw Fail(Errors.GROUP_HANDLE_TAKEN);
        // Empty GUIDs and duplicates are removed before the size check, so [A, A, Empty] counts as
        // one member.
        List<Guid> memberIds = (input.MemberIds ?? new()).Where(id => id != Guid.Empty).Distinct().ToList();
        // The cap is the smaller of the plan's limit and the fixed constant.
        if (memberIds.Count > Math.Min(plan.MaxGroupMembers, NexusAppConstants.MaxGroupMembers)) throw Fail(Errors.TOO_MANY_GROUP_MEMBERS);
        Dictionary<Guid, UserSummary> people = await _directory.Resolve(memberIds);
        // Ids the directory cannot resolve are dropped quietly, after the size check, so only
        // known users are stored.
        memberIds = memberIds.Where(people.ContainsKey).ToList();

        Dictionary<string, object?> row = new() { ["Handle"] = handle, ["Name"] = name, ["Description"] = input.Description?.Trim(), ["MemberIds"] = Json(memberIds) };
        Guid id;
        if (existing is null)
        {
            // Only creation checks the plan's group limit, counted over all groups, so editing a
            // group still works when the workspace is at the limit.
            RequireUnderLimit(await _store.Count(Groups, null), plan.MaxGroups);
            id = await _store.Insert(Groups, row, userId);
        }
        else
        {
            id = existing.Id;
            await _store.Update(Groups, id, row);
        }
        // The group is read back so the returned DTO shows the stored values. The admin flag found
        // earlier is reused for CanEdit.
        return Success.GROUP_SAVED.GetAPIResult(await ToGroupDto(await _store.GetById(Groups, id) ?? throw Fail(Errors.GROUP_NOT_FOUND), userId, admin));
    });

    public Task<APIResult> DeleteGroup(object obj) => Execute(async () =>
    {
        GroupIdModel input = Input<GroupIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord group = await _store.GetById(Groups, input.GroupId) ?? throw Fail(Errors.GROUP_NOT_FOUND);
        // The creator test comes first, so the admin lookup runs only when the caller is not the
        // creator.
        if (group.GetGuid("CreatedBy") != userId && !await IsWorkspaceAdmin(userId)) throw Fail(Errors.NOT_GROUP_EDITOR);
        await _store.Delete(Groups, group.Id);
        return Success.GROUP_DELETED.GetAPIResult(new { group.Id });
    });

    #endregion

    #region Custom emoji

    public Task<APIResult> GetCustomEmoji(object obj) => Execute(async () =>
    {
        // The user id is not used here; the call is still made before any emoji are read.
        await GetCurrentUserId();
        // All custom emoji are returned, sorted by Name, with no paging.
        List<NexusRecord> rows = await _store.Find(NexusAppCollections.Emoji, null, "Name", null, Unpaged);
        return Success.EMOJI_LOADED.GetAPIResult(rows.Select(r => new CustomEmojiDto
        {
            Id = r.Id,
            Name = r.GetString("Name") ?? "",
            Url = r.GetString("Url"),
            CreatedBy = r.GetGuid("CreatedBy"),
        }).ToList());
    });

    public Task<APIResult> DeleteCustomEmoji(object obj) => Execute(async () =>
    {
        CustomEmojiIdModel input = Input<CustomEmojiIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord emoji = await _store.GetById(NexusAppCollections.Emoji, input.Id) ?? throw Fail(Errors.EMOJI_NOT_FOUND);
        // Deletion follows the same rule as groups: the creator or a workspace admin.
        if (emoji.GetGuid("CreatedBy") != userId && !await IsWorkspaceAdmin(userId)) throw Fail(Errors.EMOJI_NOT_ALLOWED);
        await _store.Delete(NexusAppCollections.Emoji, emoji.Id);
        return Success.EMOJI_DELETED.GetAPIResult(new { emoji.Id });
    });

    #endregion

    #region Insights

    public Task<APIResult> GetChannelInsights(object obj) => Execute(async () =>
    {
        ChannelIdModel input = Input<ChannelIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        await RequireReadAccess(channel, userId);
        DateTime now = DateTime.UtcNow;
        // Eight whole weeks, each starting on a Monday.
        DateTime firstWeek = now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7)).AddDays(-7 * 7);
        // Only live, non-event messages after firstWeek are fetched, at most 10000 rows. Every
        // count below is drawn from these rows.
        List<NexusRecord> rows = await _store.Find(Messages,
            [NexusStore.Where("Channel", channel.Id), NexusStore.Where("IsDeleted", false), NexusStore.Where("Event", null!), NexusStore.Where("CreatedOn", firstWeek, AttributeCondition.GreaterThan)],
            null, "CreatedOn", 10000);
        // A missing author becomes Guid.Empty, and a missing date becomes now, which puts that
        // message in every recent window.
        List<(Guid Author, DateTime At, NexusRecord Row)> posts = rows.Select(r => (r.GetGuid("CreatedBy") ?? Guid.Empty, r.GetDate("CreatedOn") ?? now, r)).ToList();
        // firstWeek lies at least 49 days back, so the 30-day and 7-day windows fall inside the
        // fetched rows.
        var month = posts.Where(p => p.At > now.AddDays(-30)).ToList();
        // The five authors with the most messages in the last 30 days. Because OrderByDescending
        // is stable, ties keep the order in which each author first appears.
        var top = month.GroupBy(p => p.Author).OrderByDescending(g => g.Count()).Take(5).ToList();
        Dictionary<Guid, UserSummary> people = await _directory.Resolve(top.Select(g => g.Key));
        // A thread is a top-level message with a ReplyCount above zero. Each week bucket counts
        // messages from its Monday up to, but not including, the next Monday.
        return Success.INSIGHTS_LOADED.GetAPIResult(new ChannelInsightsDto
        {
            Members = (await GetChannelMemberIds(channel.Id)).Count,
            MessagesLast7Days = posts.Count(p => p.At > now.AddDays(-7)),
            MessagesLast30Days = month.Count,
            ThreadsLast30Days = month.Count(p => p.Row.GetGuid("ParentId") is null && IntOf(p.Row, "ReplyCount") > 0),
            ActivePeopleLast30Days = month.Select(p => p.Author).Distinct().Count(),
            Weeks = Enumerable.Range(0, 8).Select(w => firstWeek.AddDays(7 * w))
                .Select(start => new ChannelInsightWeek { Start = start, Messages = posts.Count(p => p.At >= start && p.At < start.AddDays(7)) }).ToList(),
            TopPeople = top.Select(g => new ChannelInsightPerson { UserId = g.Key, DisplayName = people.GetValueOrDefault(g.Key)?.DisplayName ?? "", Messages = g.Count() }).ToList(),
        });
    });

    #endregion

    #region Export

    public Task<APIResult> ExportChannel(object obj) => Execute(async () =>
    {
        ExportChannelModel input = Input<ExportChannelModel>(obj);
        Guid userId = await GetCurrentUserId();
        // The format defaults to json and is trimmed and lowercased, so " CSV " is accepted as
        // csv.
        string format = (input.Format ?? "json").Trim().ToLowerInvariant();
        if (format is not ("json" or "csv" or "txt")) throw Fail(Errors.INVALID_EXPORT_FORMAT);
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        await RequireReadAccess(channel, userId);
        // The plan's history cutoff applies to exports as it does elsewhere.
        List<MessageDto> messages = await ChannelHistory(channel);
        // Direct messages always use the fixed name "direct-message". A channel with no name falls
        // back to "channel".
        string name = IsDirect(channel) ? "direct-message" : channel.GetString("Name") ?? "channel";
        // In csv, only the author and body go through Csv quoting; the ISO date and the parent id
        // never contain commas. In txt, replies are indented with an arrow. Both end with a
        // newline. The json form also carries the channel name and the export time.
        string content = format switch
        {
            "csv" => "CreatedOn,Author,ParentId,Body\n" + string.Join("\n", messages.Select(m =>
                string.Join(",", m.CreatedOn.ToString("o", CultureInfo.InvariantCulture), Csv(Who(m)), m.ParentId?.ToString() ?? "", Csv(ExportText(m))))) + "\n",
            "txt" => string.Join("\n", messages.Select(m =>
                $"[{m.CreatedOn.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}] {(m.ParentId is null ? "" : "  ↳ ")}{Who(m)}: {ExportText(m)}")) + "\n",
            _ => Json(new { Channel = name, ExportedOn = DateTime.UtcNow, Messages = messages }),
        };
        // The audit entry records the chosen format and is written only after the content has been
        // built without error.
        await Audit(userId, "channel.exported", channel, null, new() { ["Format"] = format });
        return Success.CHANNEL_EXPORTED.GetAPIResult(new
        {
            FileName = $"{name}-{DateTime.UtcNow:yyyyMMdd}.{format}",
            ContentType = format switch { "csv" => "text/csv", "txt" => "text/plain", _ => "application/json" },
            Content = content,
        });
    });

    /// <summary>Every live message of a channel within the plan's history, oldest first.</summary>
    private async Task<List<MessageDto>> ChannelHistory(NexusRecord channel)
    {
        List<DatabaseQuerySearchItem> filter = [NexusStore.Where("Channel", channel.Id), NexusStore.Where("IsDeleted", false), NexusStore.Where("Event", null!)];
        await AddHistoryCutoff(filter);
        return await ToMessageDtos(await _store.Find(Messages, filter, "CreatedOn", null, Unpaged));
    }

    /// <summary>
    /// Mention tokens are replaced by @ and the regex's first capture group. Attachment names, the
    /// card title and URL, and the poll question are appended in brackets. For example, "hi" with
    /// an attachment a.png becomes "hi [a.png]".
    /// </summary>
    private static string ExportText(MessageDto m) => MentionToken.Replace(m.Body, "@$1")
        + (m.Attachments.Count > 0 ? " [" + string.Join(", ", m.Attachments.Select(a => a.Name)) + "]" : "")
        + (m.Card is null ? "" : $" [{m.Card.Title} {m.Card.Url}]")
        + (m.Poll is null ? "" : $" [poll: {m.Poll.Question}]");

    /// <summary>
    /// Messages posted by an app are labelled with the app name instead of the author.
    /// </summary>
    private static string Who(MessageDto m) => string.IsNullOrWhiteSpace(m.AppName) ? m.AuthorName : m.AppName;

    /// <summary>
    /// Inner quotes are doubled and the whole value is wrapped in quotes. For example, say "hi"
    /// becomes "say ""hi""", and commas or line breaks stay inside the field.
    /// </summary>
    private static string Csv(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>All channels of the organization (not direct messages) with their messages, for admins.</summary>
    public Task<APIResult> ExportWorkspace(object obj) => Execute(async () =>
    {
        Guid userId = await GetCurrentUserId();
        // The admin check runs before any channel is read.
        await RequireWorkspaceAdmin(userId);
        List<object> channels = new();
        // Only records whose Kind is Channel are exported, sorted by Name with no paging. Each
        // channel awaits its DTO, participants and history one after another.
        foreach (NexusRecord channel in await _store.Find(Channels, [NexusStore.Where("Kind", NexusChannelKinds.Channel)], "Name", null, Unpaged))
        {
            channels.Add(new
            {
                Channel = await ToChannelDto(channel, null, userId),
                Members = await GetParticipants(channel.Id),
                Messages = await ChannelHistory(channel),
            });
        }
        // The audit entry has no channel and stores only the number of channels as text.
        await Audit(userId, "workspace.exported", null, null, new() { ["Channels"] = channels.Count.ToString() });
        return Success.CHANNEL_EXPORTED.GetAPIResult(new
        {
            FileName = $"nexus-workspace-{DateTime.UtcNow:yyyyMMdd}.json",
            ContentType = "application/json",
            Content = Json(new { ExportedOn = DateTime.UtcNow, Channels = channels }),
        });
    });

    #endregion

    #region Audit log

    public Task<APIResult> GetAuditLog(object obj) => Execute(async () =>
    {
        GetAuditLogModel input = Input<GetAuditLogModel>(obj);
        Guid userId = await GetCurrentUserId();
        await RequireWorkspaceAdmin(userId);
        // One row beyond the page size is fetched only to tell whether a further page exists.
        const int page = 50;
        List<DatabaseQuerySearchItem> filter = new();
        // Paging works by time: Before is converted to UTC and must be strictly greater than each
        // returned entry's CreatedOn.
        if (input.Before is DateTime before) filter.Add(NexusStore.Where("CreatedOn", before.ToUniversalTime(), AttributeCondition.LessThan));
        // The action text is escaped and a % is appended, so "workflow" becomes "workflow%" as the
        // Action filter value.
        if (!string.IsNullOrWhiteSpace(input.Action)) filter.Add(NexusStore.Where("Action", EscapeLike(input.Action.Trim()) + "%"));
        List<NexusRecord> rows = await _store.Find(NexusAppCollections.Audit, filter, null, "CreatedOn", page + 1);
        // Actors and targets are resolved in a single directory call. A missing id is passed as
        // Guid.Empty, so its name comes out empty.
        Dictionary<Guid, UserSummary> people = await _directory.Resolve(rows.SelectMany(r => new[] { r.GetGuid("CreatedBy") ?? Guid.Empty, r.GetGuid("TargetUser") ?? Guid.Empty }));
        // With 51 rows, HasMore is true and only the first 50 are returned.
        return Success.AUDIT_LOADED.GetAPIResult(new AuditPageDto
        {
            HasMore = rows.Count > page,
            Entries = rows.Take(page).Select(r => new AuditEntryDto
            {
                Id = r.Id,
                At = r.GetDate("CreatedOn") ?? DateTime.UtcNow,
                ActorId = r.GetGuid("CreatedBy"),
                ActorName = people.GetValueOrDefault(r.GetGuid("CreatedBy") ?? Guid.Empty)?.DisplayName ?? "",
                ChannelId = r.GetGuid("Channel"),
                TargetUserId = r.GetGuid("TargetUser"),
                TargetName = people.GetValueOrDefault(r.GetGuid("TargetUser") ?? Guid.Empty)?.DisplayName ?? "",
                Action = r.GetString("Action") ?? "",
                Details = Parse<Dictionary<string, string>>(r.GetString("Details")) ?? new(),
            }).ToList(),
        });
    });

    #endregion

    #region Digest

    /// <summary>
    /// Posts the channel's AI digest when its period has passed since the last one (and there is
    /// something to sum up); answers whether one was posted.
    /// </summary>
    public Task<APIResult> EnsureChannelDigest(object obj) => Execute(async () =>
    {
        ChannelIdModel input = Input<ChannelIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        await RequireReadAccess(channel, userId);
        // "off", a missing value, or any value not listed gives a null period, and no digest is
        // posted.
        TimeSpan? period = (channel.GetString("DigestPeriod") ?? "off") switch
        {
            "daily" => TimeSpan.FromDays(1),
            "weekly" => TimeSpan.FromDays(7),
            "monthly" => TimeSpan.FromDays(30),
            _ => null,
        };
        // The start falls back from the last digest to the channel's creation time. If both are
        // missing, it is now, so the elapsed-time check fails.
        DateTime since = channel.GetDate("LastDigestAt") ?? channel.GetDate("CreatedOn") ?? DateTime.UtcNow;
        // An early return leaves LastDigestAt unchanged. Available reports only whether the
        // language model is installed.
        if (period is null || !LlmInstalled() || channel.GetBool("IsArchived") || DateTime.UtcNow - since < period)
            return Success.SUMMARY_READY.GetAPIResult(new ConversationSummaryDto { Available = LlmInstalled() });

        // Messages after since, in CreatedOn order, capped at SummaryMaxMessages.
        List<NexusRecord> rows = await _store.Find(Messages,
            [NexusStore.Where("Channel", channel.Id), NexusStore.Where("IsDeleted", false), NexusStore.Where("Event", null!), NexusStore.Where("CreatedOn", since, AttributeCondition.GreaterThan)],
            "CreatedOn", null, SummaryMaxMessages);
        // LastDigestAt is set before the summary is built, so the period restarts even when too
        // few messages follow or a later step throws. Example: with a weekly digest last run on
        // day 0, a call on day 8 posts one, and a second call that same day finds no time elapsed.
        await _store.Update(Channels, channel.Id, new() { ["LastDigestAt"] = DateTime.UtcNow });
        List<MessageDto> messages = await ToMessageDtos(rows);
        // With fewer than two messages nothing is posted, yet the timestamp set above stays.
        if (messages.Count < 2) return Success.SUMMARY_READY.GetAPIResult(new ConversationSummaryDto { Available = true, MessageCount = messages.Count });

        string summary = await GenerateSummary(channel, messages, "the period's messages", null);
        // The digest is posted as an event message with an empty body. Its data holds the summary
        // and the start of the period in round-trip ISO format.
        await PostMessage(channel, userId, "", null, new()
        {
            ["Event"] = Json(new ChannelEventDto { Type = ChannelEventTypes.Digest, Data = new() { ["Summary"] = summary, ["Since"] = since.ToString("o", CultureInfo.InvariantCulture) } }),
        }, null, false);
        // The rows are in CreatedOn order, so From and To come from the first and last messages.
        return Success.SUMMARY_READY.GetAPIResult(new ConversationSummaryDto
        {
            Available = true, Summary = summary, MessageCount = messages.Count, From = messages[0].CreatedOn, To = messages[^1].CreatedOn,
        });
    });

    #endregion
}
