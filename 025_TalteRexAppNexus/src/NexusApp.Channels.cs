/*
 * Channels and their members: the caller's channel list (with the organization's #general made
 * on first use and auto-join channels joined), creating, updating, archiving, links, the member's
 * own settings (notify level, section, star, mute, read marks), membership changes and roles,
 * direct messages, unread messages, typing and realtime topics.
 */
using System.Security.Cryptography;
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
    /// <summary>
    /// UpdateChannel checks the requested DigestPeriod against this list with an exact,
    /// case-sensitive match. Any other string, including "Daily" with a capital letter, is stored
    /// as "off" and is not refused.
    /// </summary>
    private static readonly string[] DigestPeriods = ["off", "daily", "weekly", "monthly"];

    #region Listing

    /// <summary>
    /// The default-channel, retention and workflow steps all run before the membership and channel
    /// reads. A #general created on this call is therefore already in the channels list and gets
    /// the caller's owner membership.
    /// </summary>
    public Task<APIResult> GetChannels(object obj) => Execute(async () =>
    {
        GetChannelsModel input = Input<GetChannelsModel>(obj);
        Guid userId = await GetCurrentUserId();
        await EnsureDefaultChannel(userId);
        await RunRetentionIfDue();
        await RunDueWorkflows();

        // This list is appended to by the auto-join loop below, so channels joined on this call
        // are listed as memberships without a second query.
        List<NexusRecord> memberships = await _store.Find(Members, [NexusStore.Where("User", userId)]);
        List<NexusRecord> channels = await _store.Find(Channels);
        // Auto-join channels take in every member of the organization the first time they list.
        foreach (NexusRecord channel in channels.Where(c => c.GetBool("AutoJoin") && !c.GetBool("IsArchived") && !c.GetBool("IsPrivate") && !IsDirect(c)))
        {
            // The check runs against the in-memory list, and each new membership is appended, so
            // an auto-join channel is joined at most once per call. For example, a new user who
            // lists for the first time joins #general and every other public, unarchived auto-join
            // channel.
            if (memberships.All(m => m.GetGuid("Channel") != channel.Id))
                memberships.Add(await AddMember(channel.Id, userId, NexusChannelRoles.Member, userId));
        }

        // Memberships are grouped by channel and the first of each group is kept, so a duplicate
        // membership row cannot make ToDictionary throw. A membership with no Channel value lands
        // under Guid.Empty.
        Dictionary<Guid, NexusRecord> mine = memberships.GroupBy(m => m.GetGuid("Channel") ?? Guid.Empty).ToDictionary(g => g.Key, g => g.First());
        List<ChannelDto> result = new();
        foreach (NexusRecord channel in channels)
        {
            NexusRecord? membership = mine.GetValueOrDefault(channel.Id);
            // A channel without a membership is shown only when the caller asked for browsable
            // channels and it is public and not direct. Private and direct channels are listed
            // only to their members.
            bool browsable = membership is null && input.IncludeBrowsable && !channel.GetBool("IsPrivate") && !IsDirect(channel);
            if (membership is null && !browsable) continue;
            result.Add(await ToChannelDto(channel, membership, userId));
        }
        // False sorts before true, so regular channels come before direct conversations. Within
        // each group the default channel comes first, then the rest by name, ignoring case; for
        // example general, alpha, Beta, then the DMs.
        return Success.CHANNELS_LOADED.GetAPIResult(result
            .OrderBy(c => c.Kind == NexusChannelKinds.Direct).ThenByDescending(c => c.IsDefault)
            .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList());
    });

    /// <summary>The organization's #general, made on first use, with the caller in it.</summary>
    private async Task EnsureDefaultChannel(Guid userId)
    {
        // The default channel is found by its IsDefault flag, not by its name. Renaming it is
        // refused elsewhere in this file, but the lookup does not depend on that.
        NexusRecord? general = await _store.FindOne(Channels, [NexusStore.Where("IsDefault", true)]);
        if (general is null)
        {
            // #general is created as a public auto-join channel with IsDefault set. The rename,
            // archive, leave and remove-member actions in this file all refuse to act on it
            // because of that flag.
            Guid id = await _store.Insert(Channels, new()
            {
                ["Name"] = NexusAppConstants.DefaultChannelName,
                ["Kind"] = NexusChannelKinds.Channel,
                ["Description"] = NexusAppConstants.DefaultChannelDescription,
                ["IsPrivate"] = false,
                ["IsArchived"] = false,
                ["IsDefault"] = true,
                ["OwnersOnlyPost"] = false,
                ["AutoJoin"] = true,
                ["DigestPeriod"] = "off",
                ["RetentionDays"] = 0,
            }, userId);
            // Only the creator is added here, as owner; everyone else enters through the auto-join
            // loop in GetChannels, because AutoJoin is true.
            await AddMember(id, userId, NexusChannelRoles.Owner, userId);
        }
    }

    private async Task<ChannelDto> ToChannelDto(NexusRecord channel, NexusRecord? membership, Guid userId)
    {
        // Missing fields fall back to defaults: an empty name, the regular channel kind and digest
        // "off". Links are parsed from the stored JSON, and an empty list is used when nothing
        // parses.
        ChannelDto dto = new()
        {
            Id = channel.Id,
            Name = channel.GetString("Name") ?? "",
            Kind = channel.GetString("Kind") ?? NexusChannelKinds.Channel,
            Description = channel.GetString("Description"),
            Topic = channel.GetString("Topic"),
            IsPrivate = channel.GetBool("IsPrivate"),
            IsArchived = channel.GetBool("IsArchived"),
            IsDefault = channel.GetBool("IsDefault"),
            OwnersOnlyPost = channel.GetBool("OwnersOnlyPost"),
            AutoJoin = channel.GetBool("AutoJoin"),
            DigestPeriod = channel.GetString("DigestPeriod") ?? "off",
            RetentionDays = IntOf(channel, "RetentionDays"),
            CreatedBy = channel.GetGuid("CreatedBy"),
            CreatedOn = channel.GetDate("CreatedOn"),
            Links = Parse<List<ChannelLinkDto>>(channel.GetString("Links")) ?? new(),
            LastMessageAt = channel.GetDate("LastMessageAt"),
            LastMessagePreview = channel.GetString("LastMessagePreview"),
            LastMessageBy = channel.GetGuid("LastMessageBy"),
            IsMember = membership is not null,
        };
        // Per-member fields and the unread count are filled only for members; browsable
        // non-members leave Role, LastReadAt and UnreadCount unset.
        if (membership is not null)
        {
            dto.Role = membership.GetString("Role");
            dto.IsStarred = membership.GetBool("IsStarred");
            dto.IsMuted = membership.GetBool("IsMuted");
            dto.Section = membership.GetString("Section");
            dto.NotifyLevel = membership.GetString("NotifyLevel") ?? NexusNotifyLevels.Default;
            dto.LastReadAt = membership.GetDate("LastReadAt");
            // Each member channel costs one count query, so listing N joined channels runs N
            // counts.
            dto.UnreadCount = await CountUnread(channel.Id, dto.LastReadAt);
        }
        // For direct channels the participants are attached whether or not the caller is a member,
        // so clients can show the other people's names.
        if (IsDirect(channel)) dto.Participants = await GetParticipants(channel.Id);
        return dto;
    }

    /// <summary>Top-level messages after the read mark; posting moves the author's mark past their own.</summary>
    private Task<int> CountUnread(Guid channelId, DateTime? since)
    {
        // Only top-level, undeleted messages that are not channel events count. Thread replies and
        // join, rename or archive notices never raise the unread count.
        List<DatabaseQuerySearchItem> filter =
        [
            NexusStore.Where("Channel", channelId),
            NexusStore.Where("ParentId", null!),
            NexusStore.Where("IsDeleted", false),
            NexusStore.Where("Event", null!),
        ];
        // With no read mark every matching message counts. The comparison is strictly greater, so
        // a message stamped exactly at the mark counts as read; MarkUnread depends on this.
        if (since is DateTime s) filter.Add(NexusStore.Where("CreatedOn", s, AttributeCondition.GreaterThan));
        return _store.Count(Messages, filter);
    }

    private async Task<List<ChannelMemberDto>> GetParticipants(Guid channelId)
    {
        // All members are fetched unpaged with CreatedOn as the sort field, so the participant
        // list follows join time.
        List<NexusRecord> members = await _store.Find(Members, [NexusStore.Where("Channel", channelId)], "CreatedOn", null, Unpaged);
        // All users are resolved in one call. Members without a User value are looked up as
        // Guid.Empty.
        Dictionary<Guid, UserSummary> users = await _directory.Resolve(members.Select(m => m.GetGuid("User") ?? Guid.Empty));
        return members.Select(m =>
        {
            Guid id = m.GetGuid("User") ?? Guid.Empty;
            // A member whose user cannot be resolved is still returned, with an empty username and
            // display name and no photo, rather than being dropped.
            UserSummary? user = users.GetValueOrDefault(id);
            return new ChannelMemberDto
            {
                UserId = id,
                Username = user?.Username ?? "",
                DisplayName = user?.DisplayName ?? "",
                Photo = user?.Photo,
                Role = m.GetString("Role") ?? NexusChannelRoles.Member,
                JoinedOn = m.GetDate("CreatedOn"),
            };
        }).ToList();
    }

    public Task<APIResult> GetChannelMembers(object obj) => Execute(async () =>
    {
        ChannelIdModel input = Input<ChannelIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        // This uses the same read-access check as the file listing, so whoever may read a channel
        // may also see its members.
        await RequireReadAccess(channel, userId);
        return Success.MEMBERS_LOADED.GetAPIResult(await GetParticipants(channel.Id));
    });

    public Task<APIResult> GetPlan(object obj) => Execute(async () =>
    {
        // The caller's ID is fetched and discarded; the answer depends only on the tier.
        await GetCurrentUserId();
        NexusTier tier = await GetTier();
        // The tier is sent as its enum name, together with that tier's entry from the static
        // limits table.
        return Success.PLAN_LOADED.GetAPIResult(new PlanDto { Tier = tier.ToString(), Limits = NexusPlans.Limits[tier] });
    });

    #endregion

    #region Creating and changing

    /// <summary>
    /// The name is trimmed and lowercased, and each run of whitespace becomes one hyphen. For
    /// example, "  Team   Alpha " becomes "team-alpha", and a null name becomes "", which
    /// RequireFreeName rejects.
    /// </summary>
    private static string NormalizeChannelName(string? name) =>
        Regex.Replace((name ?? "").Trim().ToLowerInvariant(), @"\s+", "-");

    private async Task RequireFreeName(string name, Guid? except)
    {
        // Names must be 1 to MaxChannelNameLength characters of letters, digits, underscore or
        // hyphen. Normalization has already lowercased the input, so letter case never causes a
        // mismatch.
        if (name.Length == 0 || name.Length > NexusAppConstants.MaxChannelNameLength || !Regex.IsMatch(name, @"^[\p{L}\p{N}_-]+$"))
            throw Fail(Errors.INVALID_CHANNEL_NAME);
        // The direct-message prefix is reserved so a regular channel can never take a name that
        // DirectChannel generates.
        if (name.StartsWith(NexusChannelKinds.DirectNamePrefix, StringComparison.Ordinal)) throw Fail(Errors.CHANNEL_NAME_RESERVED);
        // Passing the channel's own ID as except lets a rename ignore that channel. With null
        // every channel of that name counts, so CreateChannel refuses any existing name, archived
        // or not.
        if ((await _store.Find(Channels, [NexusStore.Where("Name", name)])).Any(c => c.Id != except))
            throw Fail(Errors.CHANNEL_NAME_TAKEN);
    }

    public Task<APIResult> CreateChannel(object obj) => Execute(async () =>
    {
        CreateChannelModel input = Input<CreateChannelModel>(obj);
        Guid userId = await GetCurrentUserId();
        string name = NormalizeChannelName(input.Name);
        await RequireFreeName(name, null);
        // Length limits are checked on the raw text, before the trim that is applied when storing.
        if ((input.Description?.Length ?? 0) > NexusAppConstants.MaxChannelDescriptionLength) throw Fail(Errors.DESCRIPTION_TOO_LONG);
        if ((input.Topic?.Length ?? 0) > NexusAppConstants.MaxChannelTopicLength) throw Fail(Errors.TOPIC_TOO_LONG);
        // Auto-join is refused for private channels; UpdateChannel keeps the same rule.
        if (input.AutoJoin && input.IsPrivate) throw Fail(Errors.AUTO_JOIN_PUBLIC_ONLY);

        NexusPlanLimits plan = await GetPlan();
        if (input.OwnersOnlyPost) RequireFeature(plan.OwnersOnlyChannels);
        // Only non-archived regular channels count toward the plan. Direct conversations and
        // archived channels never use up the channel limit.
        List<NexusRecord> existing = (await _store.Find(Channels, [NexusStore.Where("Kind", NexusChannelKinds.Channel)]))
            .Where(c => !c.GetBool("IsArchived")).ToList();
        RequireUnderLimit(existing.Count, plan.MaxChannels);
        // A private channel must fit both the overall limit and the private limit, and both counts
        // come from the same non-archived list.
        if (input.IsPrivate) RequireUnderLimit(existing.Count(c => c.GetBool("IsPrivate")), plan.MaxPrivateChannels);

        Guid id = await _store.Insert(Channels, new()
        {
            ["Name"] = name,
            ["Kind"] = NexusChannelKinds.Channel,
            ["Description"] = input.Description?.Trim(),
            ["Topic"] = input.Topic?.Trim(),
            ["IsPrivate"] = input.IsPrivate,
            ["IsArchived"] = false,
            ["IsDefault"] = false,
            ["OwnersOnlyPost"] = input.OwnersOnlyPost,
            ["AutoJoin"] = input.AutoJoin,
            ["DigestPeriod"] = "off",
            ["RetentionDays"] = 0,
        }, userId);
        // The creator becomes owner before the channel is re-read, so the membership exists when
        // the DTO is built.
        await AddMember(id, userId, NexusChannelRoles.Owner, userId);
        NexusRecord channel = await GetChannelOrThrow(id);
        // The caller and duplicate IDs are dropped. IDs the directory cannot resolve are skipped
        // silently, unlike OpenDirectMessage, which fails on them.
        List<Guid> invited = (input.MemberIds ?? new()).Where(m => m != userId).Distinct().ToList();
        Dictionary<Guid, UserSummary> people = await _directory.Resolve(invited);
        foreach (Guid member in invited.Where(people.ContainsKey))
        {
            await AddMember(id, member, NexusChannelRoles.Member, userId);
            // Invitees are told on their own user topic. No channel event is posted for them,
            // unlike AddChannelMember.
            await Publish(NexusTopics.User(member), NexusEvents.ChannelAdded, id, new { ChannelId = id });
        }
        await Audit(userId, "channel.created", channel, null, new() { ["Private"] = input.IsPrivate.ToString() });
        // The membership is read again so the answer carries the creator's owner role and unread
        // count.
        return Success.CHANNEL_CREATED.GetAPIResult(await ToChannelDto(channel, await GetMembership(id, userId), userId));
    });

    public Task<APIResult> UpdateChannel(object obj) => Execute(async () =>
    {
        UpdateChannelModel input = Input<UpdateChannelModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        if (IsDirect(channel)) throw Fail(Errors.NOT_ALLOWED_IN_DIRECT_MESSAGE);
        await RequireOwner(channel, userId);
        RequireNotArchived(channel);

        // Only fields the input sends, meaning non-null ones, are changed. Changes are gathered
        // first and written in one update, so a validation failure leaves the record untouched.
        Dictionary<string, object?> changes = new();
        List<(string Type, Dictionary<string, string> Data)> events = new();
        if (input.Name is not null)
        {
            string name = NormalizeChannelName(input.Name);
            // Names are compared after normalization, so sending the current name changes nothing,
            // posts no event and skips the default-channel check.
            if (name != channel.GetString("Name"))
            {
                if (channel.GetBool("IsDefault")) throw Fail(Errors.DEFAULT_CHANNEL_PROTECTED);
                await RequireFreeName(name, channel.Id);
                changes["Name"] = name;
                events.Add((ChannelEventTypes.Renamed, new() { ["From"] = channel.GetString("Name") ?? "", ["To"] = name }));
            }
        }
        // A non-null description is always applied and announced, even when it equals the stored
        // one. An empty string clears it.
        if (input.Description is not null)
        {
            if (input.Description.Length > NexusAppConstants.MaxChannelDescriptionLength) throw Fail(Errors.DESCRIPTION_TOO_LONG);
            changes["Description"] = input.Description.Trim();
            events.Add((ChannelEventTypes.Description, new() { ["Description"] = input.Description.Trim() }));
        }
        if (input.Topic is not null)
        {
            if (input.Topic.Length > NexusAppConstants.MaxChannelTopicLength) throw Fail(Errors.TOPIC_TOO_LONG);
            changes["Topic"] = input.Topic.Trim();
            events.Add((ChannelEventTypes.Topic, new() { ["Topic"] = input.Topic.Trim() }));
        }
        // Turning owners-only posting on needs the plan feature; turning it off never does.
        if (input.OwnersOnlyPost is bool ownersOnly)
        {
            if (ownersOnly) RequireFeature((await GetPlan()).OwnersOnlyChannels);
            changes["OwnersOnlyPost"] = ownersOnly;
        }
        if (input.AutoJoin is bool autoJoin)
        {
            // The stored IsPrivate is checked because this action never changes privacy.
            if (autoJoin && channel.GetBool("IsPrivate")) throw Fail(Errors.AUTO_JOIN_PUBLIC_ONLY);
            changes["AutoJoin"] = autoJoin;
        }
        if (input.DigestPeriod is not null)
        {
            changes["DigestPeriod"] = DigestPeriods.Contains(input.DigestPeriod) ? input.DigestPeriod : "off";
        }
        if (input.RetentionDays is int days)
        {
            // RetentionDays must be one of the allowed choices; any other number fails the whole
            // update.
            if (!RetentionChoices.Contains(days)) throw Fail(Errors.INVALID_RETENTION);
            changes["RetentionDays"] = days;
        }
        // The store write is skipped when nothing changed, but the channel is still re-read and
        // the update published.
        if (changes.Count > 0) await _store.Update(Channels, channel.Id, changes);
        // Events are posted only after the write, in the order name, description, topic.
        foreach (var (type, data) in events) await PostEvent(channel, userId, type, data);

        NexusRecord updated = await GetChannelOrThrow(channel.Id);
        ChannelDto dto = await ToChannelDto(updated, await GetMembership(channel.Id, userId), userId);
        await PublishToChannel(channel.Id, NexusEvents.ChannelUpdated, dto);
        return Success.CHANNEL_UPDATED.GetAPIResult(dto);
    });

    public Task<APIResult> ArchiveChannel(object obj) => SetArchived(obj, true);

    public Task<APIResult> UnarchiveChannel(object obj) => SetArchived(obj, false);

    /// <summary>
    /// Archive and unarchive share this path. Direct and default channels are refused before the
    /// owner check, so those errors come back regardless of the caller's role. Repeating the
    /// current state still posts an event and an audit entry.
    /// </summary>
    private Task<APIResult> SetArchived(object obj, bool archived) => Execute(async () =>
    {
        ChannelIdModel input = Input<ChannelIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        if (IsDirect(channel)) throw Fail(Errors.NOT_ALLOWED_IN_DIRECT_MESSAGE);
        if (channel.GetBool("IsDefault")) throw Fail(Errors.DEFAULT_CHANNEL_PROTECTED);
        await RequireOwner(channel, userId);
        await _store.Update(Channels, channel.Id, new() { ["IsArchived"] = archived });
        if (!archived) await PostEvent(channel, userId, ChannelEventTypes.Unarchived);
        else await PostEvent(channel, userId, ChannelEventTypes.Archived);
        await Audit(userId, archived ? "channel.archived" : "channel.unarchived", channel, null);
        // The channel is re-read after the write so the published DTO shows the new IsArchived
        // value.
        NexusRecord updated = await GetChannelOrThrow(channel.Id);
        ChannelDto dto = await ToChannelDto(updated, await GetMembership(channel.Id, userId), userId);
        await PublishToChannel(channel.Id, NexusEvents.ChannelUpdated, dto);
        return (archived ? Success.CHANNEL_ARCHIVED : Success.CHANNEL_UNARCHIVED).GetAPIResult(dto);
    });

    public Task<APIResult> AddChannelLink(object obj) => Execute(async () =>
    {
        AddChannelLinkModel input = Input<AddChannelLinkModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        // Links can be changed by any member, not only owners, but never in an archived channel.
        RequireNotArchived(channel);
        await RequireMembership(channel.Id, userId);
        string url = (input.Url ?? "").Trim();
        string title = (input.Title ?? "").Trim();
        // Only absolute http or https URLs pass, and the length limits apply to the trimmed URL
        // and title.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("http" or "https")
            || url.Length > NexusAppConstants.MaxLinkUrlLength || title.Length > NexusAppConstants.MaxLinkTitleLength)
            throw Fail(Errors.INVALID_CHANNEL_LINK);
        List<ChannelLinkDto> links = Parse<List<ChannelLinkDto>>(channel.GetString("Links")) ?? new();
        // The cap is the smaller of the plan's bookmark limit and the fixed maximum. For example,
        // with a plan limit of 50 and a fixed maximum of 20, adding a 21st link is refused.
        if (links.Count >= Math.Min((await GetPlan()).MaxBookmarksPerChannel, NexusAppConstants.MaxChannelLinks)) throw Fail(Errors.TOO_MANY_CHANNEL_LINKS);
        // An empty title is replaced by the URL's host name.
        links.Add(new ChannelLinkDto { Id = Guid.NewGuid(), Title = title.Length > 0 ? title : uri.Host, Url = url, AddedBy = userId });
        return await SaveLinks(channel, links, userId);
    });

    public Task<APIResult> RemoveChannelLink(object obj) => Execute(async () =>
    {
        RemoveChannelLinkModel input = Input<RemoveChannelLinkModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        RequireNotArchived(channel);
        await RequireMembership(channel.Id, userId);
        List<ChannelLinkDto> links = Parse<List<ChannelLinkDto>>(channel.GetString("Links")) ?? new();
        // RemoveAll reports how many links matched. Zero means an unknown link ID, which gets the
        // same error as an invalid link.
        if (links.RemoveAll(l => l.Id == input.LinkId) == 0) throw Fail(Errors.INVALID_CHANNEL_LINK);
        return await SaveLinks(channel, links, userId);
    });

    private async Task<APIResult> SaveLinks(NexusRecord channel, List<ChannelLinkDto> links, Guid userId)
    {
        // The whole list is stored again as JSON. It was built from the channel record read at the
        // start of the action.
        await _store.Update(Channels, channel.Id, new() { ["Links"] = Json(links) });
        // Subscribers receive only the channel ID and the new link list, not a full channel DTO.
        await PublishToChannel(channel.Id, NexusEvents.ChannelUpdated, new { ChannelId = channel.Id, Links = links });
        return Success.CHANNEL_LINKS_UPDATED.GetAPIResult(links);
    }

    #endregion

    #region The member's own settings

    /// <summary>Changes fields of the caller's membership of a channel and answers the channel.</summary>
    private async Task<APIResult> UpdateOwnMembership(Guid channelId, Dictionary<string, object?> changes, SuccessCode done)
    {
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(channelId);
        // Non-members fail here, so no one can create membership settings by changing them.
        NexusRecord membership = await RequireMembership(channel.Id, userId);
        await _store.Update(Members, membership.Id, changes);
        // The membership is read again after the update so the DTO shows the new setting. The
        // channel record is not re-read.
        ChannelDto dto = await ToChannelDto(channel, await GetMembership(channel.Id, userId), userId);
        // The result goes only to the caller's own topic because these settings are personal.
        await Publish(NexusTopics.User(userId), NexusEvents.MemberUpdated, channel.Id, dto);
        return done.GetAPIResult(dto);
    }

    public Task<APIResult> SetChannelNotify(object obj) => Execute(() =>
    {
        SetChannelNotifyModel input = Input<SetChannelNotifyModel>(obj);
        // A null level is checked as "", so it fails unless "" is one of the valid levels.
        if (!NexusNotifyLevels.Valid.Contains(input.Level ?? "")) throw Fail(Errors.INVALID_NOTIFY_LEVEL);
        return UpdateOwnMembership(input.ChannelId, new() { ["NotifyLevel"] = input.Level }, Success.CHANNEL_NOTIFY_UPDATED);
    });

    public Task<APIResult> SetChannelSection(object obj) => Execute(async () =>
    {
        SetChannelSectionModel input = Input<SetChannelSectionModel>(obj);
        string section = (input.Section ?? "").Trim();
        if (section.Length > NexusAppConstants.MaxSectionNameLength) throw Fail(Errors.INVALID_SECTION);
        // An empty section clears the field to null and needs no plan feature; naming a section
        // does.
        if (section.Length > 0) RequireFeature((await GetPlan()).CustomSections);
        return await UpdateOwnMembership(input.ChannelId, new() { ["Section"] = section.Length > 0 ? section : null }, Success.CHANNEL_SECTION_UPDATED);
    });

    public Task<APIResult> RenameSection(object obj) => Execute(async () =>
    {
        RenameSectionModel input = Input<RenameSectionModel>(obj);
        Guid userId = await GetCurrentUserId();
        string from = (input.From ?? "").Trim();
        string to = (input.To ?? "").Trim();
        // The source section must be named. An empty target moves the matching channels out of any
        // section and needs no feature.
        if (from.Length == 0 || to.Length > NexusAppConstants.MaxSectionNameLength) throw Fail(Errors.INVALID_SECTION);
        if (to.Length > 0) RequireFeature((await GetPlan()).CustomSections);
        // Sections match exactly and case-sensitively. Each matching membership is then updated
        // with its own store call.
        List<NexusRecord> moved = (await _store.Find(Members, [NexusStore.Where("User", userId)]))
            .Where(m => string.Equals(m.GetString("Section"), from, StringComparison.Ordinal)).ToList();
        foreach (NexusRecord membership in moved)
            await _store.Update(Members, membership.Id, new() { ["Section"] = to.Length > 0 ? to : null });
        // The answer lists the moved channel IDs so the client can regroup them without listing
        // again.
        return Success.CHANNEL_SECTION_UPDATED.GetAPIResult(new { From = from, To = to, Channels = moved.Select(m => m.GetGuid("Channel")).ToList() });
    });

    public Task<APIResult> SetChannelStarred(object obj) => Execute(() =>
    {
        SetChannelStarredModel input = Input<SetChannelStarredModel>(obj);
        return UpdateOwnMembership(input.ChannelId, new() { ["IsStarred"] = input.IsStarred }, Success.CHANNEL_STARRED);
    });

    public Task<APIResult> SetChannelMuted(object obj) => Execute(() =>
    {
        SetChannelMutedModel input = Input<SetChannelMutedModel>(obj);
        return UpdateOwnMembership(input.ChannelId, new() { ["IsMuted"] = input.IsMuted }, Success.CHANNEL_MUTE_UPDATED);
    });

    public Task<APIResult> MarkChannelRead(object obj) => Execute(() =>
    {
        ChannelIdModel input = Input<ChannelIdModel>(obj);
        // The mark is server time in UTC, so everything created up to now counts as read.
        return UpdateOwnMembership(input.ChannelId, new() { ["LastReadAt"] = DateTime.UtcNow }, Success.CHANNEL_READ);
    });

    /// <summary>Moves the read mark to just before the message, so it and what follows count unread.</summary>
    public Task<APIResult> MarkUnread(object obj) => Execute(async () =>
    {
        MessageIdModel input = Input<MessageIdModel>(obj);
        (NexusRecord message, NexusRecord channel) = await ReadableMessage(input.MessageId, await GetCurrentUserId());
        // The mark is set 1 ms before the message, and CountUnread counts strictly later messages,
        // so the message itself counts unread again. For example, a message at 10:00:00.000 gets a
        // mark of 09:59:59.999. A message without CreatedOn uses the current time instead.
        DateTime at = (message.GetDate("CreatedOn") ?? DateTime.UtcNow).AddMilliseconds(-1);
        return await UpdateOwnMembership(channel.Id, new() { ["LastReadAt"] = at }, Success.MARKED_UNREAD);
    });

    #endregion

    #region Membership

    public Task<APIResult> JoinChannel(object obj) => Execute(async () =>
    {
        ChannelIdModel input = Input<ChannelIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        // Private and direct channels cannot be joined by oneself; someone must add the caller.
        if (channel.GetBool("IsPrivate") || IsDirect(channel)) throw Fail(Errors.FORBIDDEN);
        RequireNotArchived(channel);
        if (await GetMembership(channel.Id, userId) is not null) throw Fail(Errors.ALREADY_A_MEMBER);
        await AddMember(channel.Id, userId, NexusChannelRoles.Member, userId);
        await PostEvent(channel, userId, ChannelEventTypes.Joined);
        await PublishToChannel(channel.Id, NexusEvents.MemberJoined, new { UserId = userId });
        // Join workflows run last, after the event and the realtime notice.
        await RunJoinWorkflows(channel, userId);
        return Success.CHANNEL_JOINED.GetAPIResult(await ToChannelDto(channel, await GetMembership(channel.Id, userId), userId));
    });

    public Task<APIResult> LeaveChannel(object obj) => Execute(async () =>
    {
        ChannelIdModel input = Input<ChannelIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        // No one may leave #general, since auto-join would add them back on the next list.
        if (channel.GetBool("IsDefault")) throw Fail(Errors.DEFAULT_CHANNEL_PROTECTED);
        // Leaving needs no unarchived check, so archived channels can still be left.
        NexusRecord membership = await RequireMembership(channel.Id, userId);
        await RequireAnotherOwner(channel, membership, Errors.LAST_OWNER_CANNOT_LEAVE);
        await _store.Delete(Members, membership.Id);
        // Direct channels get no "left" event in their history, but members are still told in
        // realtime.
        if (!IsDirect(channel)) await PostEvent(channel, userId, ChannelEventTypes.Left);
        await PublishToChannel(channel.Id, NexusEvents.MemberLeft, new { UserId = userId });
        return Success.CHANNEL_LEFT.GetAPIResult(new { ChannelId = channel.Id });
    });

    /// <summary>An owner may step down only while another owner stays.</summary>
    private async Task RequireAnotherOwner(NexusRecord channel, NexusRecord membership, ErrorCode refusal)
    {
        // Direct channels and non-owners skip the check; members of direct channels are all added
        // as plain members.
        if (IsDirect(channel) || membership.GetString("Role") != NexusChannelRoles.Owner) return;
        // The count includes the owner who is stepping down, so a count of 1 means they are the
        // last owner.
        int owners = await _store.Count(Members, [NexusStore.Where("Channel", channel.Id), NexusStore.Where("Role", NexusChannelRoles.Owner)]);
        if (owners <= 1) throw Fail(refusal);
    }

    public Task<APIResult> AddChannelMember(object obj) => Execute(async () =>
    {
        ChannelMemberModel input = Input<ChannelMemberModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        if (IsDirect(channel)) throw Fail(Errors.NOT_ALLOWED_IN_DIRECT_MESSAGE);
        RequireNotArchived(channel);
        // Anyone in a public channel may bring people in; a private one takes its owners' word.
        if (channel.GetBool("IsPrivate")) await RequireOwner(channel, userId);
        else await RequireMembership(channel.Id, userId);
        if (await _directory.Get(input.UserId) is null) throw Fail(Errors.USER_NOT_FOUND);
        // Adding an existing member fails rather than repeating the join event and workflows.
        if (await GetMembership(channel.Id, input.UserId) is not null) throw Fail(Errors.ALREADY_A_MEMBER);
        await AddMember(channel.Id, input.UserId, NexusChannelRoles.Member, userId);
        await PostEvent(channel, userId, ChannelEventTypes.Added, new() { ["UserId"] = input.UserId.ToString() });
        await Publish(NexusTopics.User(input.UserId), NexusEvents.ChannelAdded, channel.Id, new { ChannelId = channel.Id });
        await Audit(userId, "member.added", channel, input.UserId);
        await RunJoinWorkflows(channel, input.UserId);
        return Success.MEMBER_ADDED.GetAPIResult(await GetParticipants(channel.Id));
    });

    public Task<APIResult> RemoveChannelMember(object obj) => Execute(async () =>
    {
        ChannelMemberModel input = Input<ChannelMemberModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        if (IsDirect(channel)) throw Fail(Errors.NOT_ALLOWED_IN_DIRECT_MESSAGE);
        if (channel.GetBool("IsDefault")) throw Fail(Errors.DEFAULT_CHANNEL_PROTECTED);
        await RequireOwner(channel, userId);
        // The target must be a member. An owner may remove themselves here as long as another
        // owner remains.
        NexusRecord membership = await GetMembership(channel.Id, input.UserId) ?? throw Fail(Errors.NOT_A_MEMBER);
        await RequireAnotherOwner(channel, membership, Errors.LAST_OWNER);
        await _store.Delete(Members, membership.Id);
        await PostEvent(channel, userId, ChannelEventTypes.Removed, new() { ["UserId"] = input.UserId.ToString() });
        await Publish(NexusTopics.User(input.UserId), NexusEvents.ChannelRemoved, channel.Id, new { ChannelId = channel.Id });
        await Audit(userId, "member.removed", channel, input.UserId);
        return Success.MEMBER_REMOVED.GetAPIResult(await GetParticipants(channel.Id));
    });

    public Task<APIResult> SetMemberRole(object obj) => Execute(async () =>
    {
        SetMemberRoleModel input = Input<SetMemberRoleModel>(obj);
        Guid userId = await GetCurrentUserId();
        // Only Owner and Member are accepted, checked before any record is read.
        if (input.Role is not (NexusChannelRoles.Owner or NexusChannelRoles.Member)) throw Fail(Errors.INVALID_ROLE);
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        if (IsDirect(channel)) throw Fail(Errors.NOT_ALLOWED_IN_DIRECT_MESSAGE);
        await RequireOwner(channel, userId);
        NexusRecord membership = await GetMembership(channel.Id, input.UserId) ?? throw Fail(Errors.NOT_A_MEMBER);
        // Only a demotion checks for another owner. Promoting, or setting an owner to Owner again,
        // is written without a check.
        if (input.Role == NexusChannelRoles.Member) await RequireAnotherOwner(channel, membership, Errors.LAST_OWNER);
        await _store.Update(Members, membership.Id, new() { ["Role"] = input.Role });
        await Audit(userId, "member.role", channel, input.UserId, new() { ["Role"] = input.Role });
        await PublishToChannel(channel.Id, NexusEvents.MemberUpdated, new { input.UserId, input.Role });
        return Success.MEMBER_ROLE_UPDATED.GetAPIResult(await GetParticipants(channel.Id));
    });

    #endregion

    #region Direct messages

    public Task<APIResult> OpenDirectMessage(object obj) => Execute(async () =>
    {
        OpenDirectMessageModel input = Input<OpenDirectMessageModel>(obj);
        Guid userId = await GetCurrentUserId();
        // Empty IDs and the caller are dropped and duplicates removed, so a list holding only the
        // caller fails with no participants.
        List<Guid> others = (input.UserIds ?? new()).Where(id => id != Guid.Empty && id != userId).Distinct().ToList();
        if (others.Count == 0) throw Fail(Errors.NO_PARTICIPANTS);
        // The limit counts the other people, not the caller. For example, a limit of 8 allows
        // conversations of up to 9 people.
        if (others.Count > Math.Min((await GetPlan()).MaxDirectParticipants, NexusChannelKinds.MaxDirectParticipants)) throw Fail(Errors.TOO_MANY_PARTICIPANTS);
        Dictionary<Guid, UserSummary> people = await _directory.Resolve(others);
        // Every person must resolve in the directory, or the whole request fails.
        if (others.Any(id => !people.ContainsKey(id))) throw Fail(Errors.USER_NOT_FOUND);

        (NexusRecord channel, bool created) = await DirectChannel(userId, others.Append(userId));
        // People are told about the conversation only when it is new; reopening an existing one
        // sends nothing.
        if (created)
            foreach (Guid person in others) await Publish(NexusTopics.User(person), NexusEvents.ChannelAdded, channel.Id, new { ChannelId = channel.Id });
        return Success.DIRECT_MESSAGE_OPENED.GetAPIResult(await ToChannelDto(channel, await GetMembership(channel.Id, userId), userId));
    });

    /// <summary>The conversation of exactly these people, named after the set; opened when there is none.</summary>
    private async Task<(NexusRecord Channel, bool Created)> DirectChannel(Guid creator, IEnumerable<Guid> people)
    {
        // Sorting the distinct IDs makes the key independent of the order and duplicates in the
        // input.
        List<Guid> everyone = people.Distinct().OrderBy(id => id).ToList();
        // The key is the first 24 hex characters of the SHA-256 of the comma-joined sorted IDs,
        // lowercased. The same set of people therefore always maps to the same name; for example,
        // A,B and B,A share one conversation.
        string key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join(",", everyone))))[..24].ToLowerInvariant();
        string name = NexusChannelKinds.DirectNamePrefix + key;
        // A match needs both the generated name and the direct kind, and the name check in
        // RequireFreeName keeps regular channels off that prefix.
        if (await _store.FindOne(Channels, [NexusStore.Where("Name", name), NexusStore.Where("Kind", NexusChannelKinds.Direct)]) is NexusRecord found)
            return (found, false);
        Guid id = await _store.Insert(Channels, new()
        {
            ["Name"] = name,
            ["Kind"] = NexusChannelKinds.Direct,
            ["IsPrivate"] = true,
            ["IsArchived"] = false,
            ["IsDefault"] = false,
            ["OwnersOnlyPost"] = false,
            ["AutoJoin"] = false,
            ["DigestPeriod"] = "off",
            ["RetentionDays"] = 0,
        }, creator);
        // Everyone, the creator included, joins as a plain member, so direct conversations have no
        // owner.
        foreach (Guid person in everyone) await AddMember(id, person, NexusChannelRoles.Member, creator);
        return (await GetChannelOrThrow(id), true);
    }

    #endregion

    #region Unread, typing, realtime

    public Task<APIResult> GetUnreads(object obj) => Execute(async () =>
    {
        Guid userId = await GetCurrentUserId();
        List<UnreadConversationDto> result = new();
        foreach (NexusRecord membership in await _store.Find(Members, [NexusStore.Where("User", userId)]))
        {
            Guid channelId = membership.GetGuid("Channel") ?? Guid.Empty;
            // The filter matches the one CountUnread uses: top-level, undeleted, non-event
            // messages after the read mark.
            List<DatabaseQuerySearchItem> filter =
            [
                NexusStore.Where("Channel", channelId),
                NexusStore.Where("ParentId", null!),
                NexusStore.Where("IsDeleted", false),
                NexusStore.Where("Event", null!),
            ];
            if (membership.GetDate("LastReadAt") is DateTime read) filter.Add(NexusStore.Where("CreatedOn", read, AttributeCondition.GreaterThan));
            // One row more than a page is fetched, which shows whether more exist without a count
            // query. For example, with a page size of 50, 51 rows set HasMore and 50 are kept, and
            // their order is reversed before mapping.
            List<NexusRecord> rows = await _store.Find(Messages, filter, null, "CreatedOn", NexusAppConstants.DefaultMessagePageSize + 1);
            // Channels with nothing unread are left out, so each entry comes from at least one
            // row.
            if (rows.Count == 0) continue;
            result.Add(new UnreadConversationDto
            {
                ChannelId = channelId,
                HasMore = rows.Count > NexusAppConstants.DefaultMessagePageSize,
                IsMuted = membership.GetBool("IsMuted"),
                Messages = await ToMessageDtos(rows.Take(NexusAppConstants.DefaultMessagePageSize).Reverse().ToList()),
            });
        }
        // Conversations are ordered by the CreatedOn of the last message in each list, newest
        // first.
        return Success.UNREADS_LOADED.GetAPIResult(result.OrderByDescending(c => c.Messages.Last().CreatedOn).ToList());
    });

    public Task<APIResult> NotifyTyping(object obj) => Execute(async () =>
    {
        NotifyTypingModel input = Input<NotifyTypingModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        // Only members may send typing notices. Nothing is stored beyond the presence touch.
        await RequireMembership(channel.Id, userId);
        await TouchPresence(userId);
        // ParentId is passed through so clients can show typing inside a thread rather than in the
        // channel.
        await PublishToChannel(channel.Id, NexusEvents.Typing, new { UserId = userId, input.ParentId });
        return Success.TYPING_SENT.GetAPIResult();
    });

    /// <summary>Allows a realtime subscription to the caller's own topic or a channel the caller reads.</summary>
    public Task<APIResult> RealtimeSubscribe(object obj) => Execute(async () =>
    {
        RealtimeSubscribeModel input = Input<RealtimeSubscribeModel>(obj);
        Guid userId = await GetCurrentUserId();
        string topic = (input.Topic ?? "").Trim();
        // Prefixes are compared ordinally. A user topic is allowed only for the caller's own ID,
        // and a channel topic only with read access; anything else is refused.
        if (topic.StartsWith(NexusTopics.UserPrefix, StringComparison.Ordinal))
        {
            // The text after the prefix must parse as a GUID, or the topic is refused as invalid.
            if (!Guid.TryParse(topic[NexusTopics.UserPrefix.Length..], out Guid user)) throw Fail(Errors.INVALID_TOPIC);
            if (user != userId) throw Fail(Errors.FORBIDDEN);
        }
        else if (topic.StartsWith(NexusTopics.ChannelPrefix, StringComparison.Ordinal))
        {
            if (!Guid.TryParse(topic[NexusTopics.ChannelPrefix.Length..], out Guid channelId)) throw Fail(Errors.INVALID_TOPIC);
            await RequireReadAccess(await GetChannelOrThrow(channelId), userId);
        }
        else throw Fail(Errors.INVALID_TOPIC);
        // The trimmed topic is echoed so the client subscribes with exactly the checked string.
        return Success.SUBSCRIPTION_ALLOWED.GetAPIResult(new { Topic = topic });
    });

    #endregion
}
