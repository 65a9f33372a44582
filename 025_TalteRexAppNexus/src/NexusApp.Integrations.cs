/*
 * Incoming webhooks (a secret URL that posts into a channel) and channel workflows: a keyword
 * answer, a reaction that copies a message to another channel, a scheduled message and a welcome
 * on join. Workflows post as the app named after them.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Nexus.Constants;
using TalteRex.App.Nexus.Models;
using TalteRex.App.Nexus.Services;

namespace TalteRex.App.Nexus;

public partial class NexusApp
{
    private const string Webhooks = NexusAppCollections.Webhooks;
    private const string Workflows = NexusAppCollections.Workflows;
    /// <summary>
    /// Being static, this timestamp is shared by every instance of the class. RunDueWorkflows sets
    /// it at the start of each pass and returns early until SchedulerTickSeconds have passed since
    /// then, so the starting MinValue lets the first call through.
    /// </summary>
    private static DateTime _lastWorkflowRun = DateTime.MinValue;

    #region Webhooks

    /// <summary>
    /// Maps a stored webhook row to its DTO. A missing channel reads as Guid.Empty and a missing
    /// name as an empty string. With withSecret false, Secret stays null.
    /// </summary>
    private static WebhookDto ToWebhookDto(NexusRecord row, bool withSecret = true) => new()
    {
        Id = row.Id,
        ChannelId = row.GetGuid("Channel") ?? Guid.Empty,
        Name = row.GetString("Name") ?? "",
        Icon = row.GetString("Icon"),
        IsEnabled = row.GetBool("IsEnabled"),
        Secret = withSecret ? row.GetString("Secret") : null,
        LastUsedAt = row.GetDate("LastUsedAt"),
        CreatedBy = row.GetGuid("CreatedBy"),
    };

    public Task<APIResult> GetChannelWebhooks(object obj) => Execute(() => GetWebhooks(obj));

    public Task<APIResult> CreateChannelWebhook(object obj) => Execute(async () =>
    {
        WebhookInputModel input = Input<WebhookInputModel>(obj);
        Guid userId = await GetCurrentUserId();
        // The channel record returned here serves the archive check, the hook limit, the insert
        // and the audit entry that follow.
        NexusRecord channel = await RequireWebhookManager(input.ChannelId, userId);
        RequireNotArchived(channel);
        string name = ValidWebhookName(input.Name);
        // The limit counts every hook of the channel, enabled or not, and fails before anything is
        // written once MaxWebhooks hooks exist.
        if (await _store.Count(Webhooks, [NexusStore.Where("Channel", channel.Id)]) >= MaxWebhooks) throw Fail(Errors.TOO_MANY_WEBHOOKS);
        // The secret is always generated here and never taken from input. IsEnabled defaults to
        // true when the client leaves it out.
        Guid id = await _store.Insert(Webhooks, new()
        {
            ["Channel"] = channel.Id,
            ["Name"] = name,
            ["Icon"] = input.Icon?.Trim(),
            ["Secret"] = NewSecret(),
            ["IsEnabled"] = input.IsEnabled ?? true,
        }, userId);
        await Audit(userId, "webhook.created", channel, null, new() { ["Name"] = name });
        // The inserted row is read back so the response shows stored values. Since ToWebhookDto
        // runs with its default, the new secret is included.
        return Success.WEBHOOK_SAVED.GetAPIResult(ToWebhookDto(await _store.GetById(Webhooks, id) ?? throw Fail(Errors.WEBHOOK_NOT_FOUND)));
    });

    private static string ValidWebhookName(string? value)
    {
        string name = (value ?? "").Trim();
        // Trimming comes before the length check, so a name of only spaces fails as empty. The
        // upper bound reuses the channel name limit.
        if (name.Length == 0 || name.Length > NexusAppConstants.MaxChannelNameLength) throw Fail(Errors.INVALID_WEBHOOK_NAME);
        return name;
    }

    /// <summary>
    /// 24 random bytes give 48 lowercase hex characters.
    /// </summary>
    private static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>
    /// The rights check runs against the channel stored on the hook rather than any channel id in
    /// the request.
    /// </summary>
    private async Task<(NexusRecord Hook, NexusRecord Channel)> ManagedWebhook(Guid id, Guid userId)
    {
        NexusRecord hook = await _store.GetById(Webhooks, id) ?? throw Fail(Errors.WEBHOOK_NOT_FOUND);
        return (hook, await RequireWebhookManager(hook.GetGuid("Channel") ?? Guid.Empty, userId));
    }

    public Task<APIResult> UpdateChannelWebhook(object obj) => Execute(async () =>
    {
        WebhookInputModel input = Input<WebhookInputModel>(obj);
        Guid userId = await GetCurrentUserId();
        (NexusRecord hook, _) = await ManagedWebhook(input.Id, userId);
        Dictionary<string, object?> changes = new();
        // Only fields the client sent change: a null Name, Icon or IsEnabled keeps the stored
        // value. An empty Name fails validation, while an empty Icon is stored as empty.
        if (input.Name is not null) changes["Name"] = ValidWebhookName(input.Name);
        if (input.Icon is not null) changes["Icon"] = input.Icon.Trim();
        if (input.IsEnabled is bool enabled) changes["IsEnabled"] = enabled;
        // With no changes no write happens, but the current row is still returned. If the re-read
        // finds nothing, the record loaded earlier is used.
        if (changes.Count > 0) await _store.Update(Webhooks, hook.Id, changes);
        return Success.WEBHOOK_SAVED.GetAPIResult(ToWebhookDto(await _store.GetById(Webhooks, hook.Id) ?? hook));
    });

    public Task<APIResult> RegenerateWebhookSecret(object obj) => Execute(async () =>
    {
        WebhookInputModel input = Input<WebhookInputModel>(obj);
        Guid userId = await GetCurrentUserId();
        (NexusRecord hook, NexusRecord channel) = await ManagedWebhook(input.Id, userId);
        // Once replaced, the old secret no longer matches in HandleIncomingWebhook, so senders
        // still using it get WEBHOOK_NOT_FOUND.
        await _store.Update(Webhooks, hook.Id, new() { ["Secret"] = NewSecret() });
        await Audit(userId, "webhook.secret", channel, null, new() { ["Name"] = hook.GetString("Name") ?? "" });
        return Success.WEBHOOK_SAVED.GetAPIResult(ToWebhookDto(await _store.GetById(Webhooks, hook.Id) ?? hook));
    });

    public Task<APIResult> DeleteChannelWebhook(object obj) => Execute(async () =>
    {
        WebhookInputModel input = Input<WebhookInputModel>(obj);
        Guid userId = await GetCurrentUserId();
        (NexusRecord hook, NexusRecord channel) = await ManagedWebhook(input.Id, userId);
        // Only the hook row is deleted here.
        await _store.Delete(Webhooks, hook.Id);
        await Audit(userId, "webhook.deleted", channel, null, new() { ["Name"] = hook.GetString("Name") ?? "" });
        return Success.WEBHOOK_DELETED.GetAPIResult(new { hook.Id });
    });

    /// <summary>
    /// A post from outside: the hook is found across organizations by its id, the secret (query or
    /// header) must match, and the payload's text (and optional card) is posted in the hook's
    /// channel under the hook's name, as its creator.
    /// </summary>
    public Task<APIResult> HandleIncomingWebhook(object obj) => Execute(async () =>
    {
        IncomingWebhookModel input = Input<IncomingWebhookModel>(obj);
        // A malformed id fails the same way as an unknown one.
        if (!Guid.TryParse(input.HookId, out Guid hookId)) throw Fail(Errors.WEBHOOK_NOT_FOUND);
        NexusRecord hook;
        // An outside caller has no organization, so the lookup drops the organization scope, and
        // that scope ends with this using statement.
        using (NexusStore.AcrossOrganizations())
            hook = await _store.GetById(Webhooks, hookId) ?? throw Fail(Errors.WEBHOOK_NOT_FOUND);
        // The query secret wins over the header one when both are present. With neither, the
        // compared value is empty.
        byte[] given = Encoding.UTF8.GetBytes(input.Secret ?? input.HeaderSecret ?? "");
        // FixedTimeEquals takes time independent of where the bytes first differ and returns false
        // for arrays of different lengths. A wrong secret reports the same error as a missing
        // hook.
        if (!CryptographicOperations.FixedTimeEquals(given, Encoding.UTF8.GetBytes(hook.GetString("Secret") ?? "-"))) throw Fail(Errors.WEBHOOK_NOT_FOUND);
        // The enabled check comes after the secret check, so only a caller holding the right
        // secret learns that a hook is disabled.
        if (!hook.GetBool("IsEnabled")) throw Fail(Errors.WEBHOOK_DISABLED);

        string text = "";
        CardDto? card = null;
        try
        {
            using JsonDocument payload = JsonDocument.Parse(string.IsNullOrWhiteSpace(input.Payload) ? "{}" : input.Payload);
            JsonElement root = payload.RootElement;
            // A bare JSON string becomes the text. Other root kinds, such as numbers or arrays,
            // leave text empty.
            if (root.ValueKind == JsonValueKind.String) text = root.GetString() ?? "";
            else if (root.ValueKind == JsonValueKind.Object)
            {
                // Names match ignoring case, and a later matching property overwrites an earlier
                // one; for example {"text":"a","Text":"b"} gives "b".
                foreach (JsonProperty p in root.EnumerateObject())
                {
                    if (p.Name.Equals("text", StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.String) text = p.Value.GetString() ?? "";
                    if (p.Name.Equals("card", StringComparison.OrdinalIgnoreCase) && p.Value.ValueKind == JsonValueKind.Object)
                        card = JsonSerializer.Deserialize<CardDto>(p.Value.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
            }
        }
        catch (JsonException)
        {
            // A payload that isn't JSON is posted as it came, so a payload of hello world becomes
            // the text. This catch also covers a card that fails to deserialize, in which case the
            // whole raw payload becomes the text.
            text = input.Payload ?? "";
        }
        text = text.Trim();
        // A card without text is accepted, and the length limit applies to the trimmed text.
        if (text.Length == 0 && card is null) throw Fail(Errors.MESSAGE_EMPTY);
        if (text.Length > NexusAppConstants.MaxMessageLength) throw Fail(Errors.MESSAGE_TOO_LONG);
        if (card is not null)
        {
            // A card without a source shows the hook's name, which is filled in before
            // ValidateCard runs.
            if (string.IsNullOrWhiteSpace(card.Source)) card.Source = hook.GetString("Name") ?? "";
            ValidateCard(card);
        }

        // The post runs in the organization stored on the hook, not one taken from the request.
        using (NexusStore.ForOrganization(hook.GetGuid("Organization") ?? Guid.Empty))
        {
            NexusRecord channel = await GetChannelOrThrow(hook.GetGuid("Channel") ?? Guid.Empty);
            RequireNotArchived(channel);
            Dictionary<string, object?> extra = new() { ["AppName"] = hook.GetString("Name"), ["AppIcon"] = hook.GetString("Icon") };
            if (card is not null) extra["Card"] = Json(card);
            // The message is authored by the hook's creator and labelled with the hook's name and
            // icon through AppName and AppIcon.
            MessageDto message = await PostMessage(channel, hook.GetGuid("CreatedBy") ?? Guid.Empty, text, null, extra, null);
            // LastUsedAt is written only after the post succeeds, so rejected payloads don't
            // update it.
            await _store.Update(Webhooks, hook.Id, new() { ["LastUsedAt"] = DateTime.UtcNow });
            return Success.MESSAGE_SENT.GetAPIResult(new { message.Id, message.ChannelId });
        }
    });

    #endregion

    #region Workflows

    /// <summary>
    /// Config is kept as JSON text on the row, and when Parse gives null the DTO gets an empty
    /// config.
    /// </summary>
    private static WorkflowDto ToWorkflowDto(NexusRecord row) => new()
    {
        Id = row.Id,
        ChannelId = row.GetGuid("Channel") ?? Guid.Empty,
        Name = row.GetString("Name") ?? "",
        Trigger = row.GetString("Trigger") ?? "",
        Text = row.GetString("Text") ?? "",
        IsEnabled = row.GetBool("IsEnabled"),
        Config = Parse<WorkflowConfigDto>(row.GetString("Config")) ?? new(),
        NextRunAt = row.GetDate("NextRunAt"),
        LastRunAt = row.GetDate("LastRunAt"),
        RunCount = IntOf(row, "RunCount"),
    };

    public Task<APIResult> GetChannelWorkflows(object obj) => Execute(async () =>
    {
        ChannelIdModel input = Input<ChannelIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        // Listing workflows requires the same right as managing webhooks, checked on the requested
        // channel.
        NexusRecord channel = await RequireWebhookManager(input.ChannelId, userId);
        // Workflows come in creation order, without paging.
        List<NexusRecord> rows = await _store.Find(Workflows, [NexusStore.Where("Channel", channel.Id)], "CreatedOn", null, Unpaged);
        return Success.WORKFLOWS_LOADED.GetAPIResult(rows.Select(ToWorkflowDto).ToList());
    });

    public Task<APIResult> SaveChannelWorkflow(object obj) => Execute(() => SaveWorkflow(null!, obj));

    public Task<APIResult> DeleteChannelWorkflow(object obj) => Execute(async () =>
    {
        WorkflowInputModel input = Input<WorkflowInputModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord workflow = await _store.GetById(Workflows, input.Id ?? Guid.Empty) ?? throw Fail(Errors.WORKFLOW_NOT_FOUND);
        // The rights check uses the channel stored on the workflow, not one from the request.
        NexusRecord channel = await RequireWebhookManager(workflow.GetGuid("Channel") ?? Guid.Empty, userId);
        await _store.Delete(Workflows, workflow.Id);
        await Audit(userId, "workflow.deleted", channel, null, new() { ["Name"] = workflow.GetString("Name") ?? "" });
        return Success.WORKFLOW_DELETED.GetAPIResult(new { workflow.Id });
    });

    /// <summary>Runs a workflow's message now, whatever its trigger waits for.</summary>
    public Task<APIResult> RunWorkflowNow(object obj) => Execute(async () =>
    {
        WorkflowInputModel input = Input<WorkflowInputModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord workflow = await _store.GetById(Workflows, input.Id ?? Guid.Empty) ?? throw Fail(Errors.WORKFLOW_NOT_FOUND);
        NexusRecord channel = await RequireWebhookManager(workflow.GetGuid("Channel") ?? Guid.Empty, userId);
        RequireNotArchived(channel);
        // A reaction workflow forwards a reacted-to message, which a manual run doesn't have, so
        // such runs are refused.
        if (workflow.GetString("Trigger") == "reaction") throw Fail(Errors.INVALID_WORKFLOW);
        // With no trigger passed, even a workflow set to send as dm posts in the channel.
        MessageDto message = await RunWorkflow(workflow, channel, null, userId);
        return Success.WORKFLOW_SAVED.GetAPIResult(new { Workflow = ToWorkflowDto(await _store.GetById(Workflows, workflow.Id) ?? workflow), Message = message });
    });

    /// <summary>
    /// Posts the workflow's text (with {{channel}} {{time}} {{date}} {{day}} filled in) in its
    /// channel, or as a direct message to the person it answers when it sends as "dm".
    /// </summary>
    private async Task<MessageDto> RunWorkflow(NexusRecord workflow, NexusRecord channel, MessageDto? trigger, Guid actorId)
    {
        WorkflowConfigDto config = Parse<WorkflowConfigDto>(workflow.GetString("Config")) ?? new();
        // A missing or unknown zone falls back to UTC, so the placeholders then show UTC time.
        DateTime local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, FindZone(config.TimeZone) ?? TimeZoneInfo.Utc);
        // Placeholders are replaced literally and case-sensitively, with English day names from
        // the invariant culture. For a channel named general at 14:05 on a Tuesday, "Hi
        // {{channel}}, {{day}} {{time}}" becomes "Hi #general, Tuesday 14:05".
        string text = (workflow.GetString("Text") ?? "")
            .Replace("{{channel}}", "#" + channel.GetString("Name"))
            .Replace("{{time}}", local.ToString("HH:mm", CultureInfo.InvariantCulture))
            .Replace("{{date}}", local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
            .Replace("{{day}}", local.ToString("dddd", CultureInfo.InvariantCulture));
        Dictionary<string, object?> extra = new() { ["AppName"] = workflow.GetString("Name") };
        // The workflow's creator is the author, and the actor is used only when the row has no
        // creator.
        Guid author = workflow.GetGuid("CreatedBy") ?? actorId;

        MessageDto message;
        // A DM goes out only for a triggering message from someone other than the author.
        // Otherwise, including manual, scheduled and join runs, the text posts in the channel.
        if (config.SendAs == "dm" && trigger is not null && trigger.AuthorId != author)
        {
            (NexusRecord dm, _) = await DirectChannel(author, [author, trigger.AuthorId]);
            message = await PostMessage(dm, author, text, null, extra, null, false);
        }
        else
        {
            // A triggered answer goes into the trigger's thread: its parent when the trigger is
            // itself a reply, else the trigger message. Without a trigger, it posts at top level.
            message = await PostMessage(channel, author, text, trigger?.ParentId ?? trigger?.Id, extra, null, false);
        }

        // The run bookkeeping is written after the post, so a failed post leaves RunCount and
        // LastRunAt unchanged.
        Dictionary<string, object?> run = new() { ["RunCount"] = IntOf(workflow, "RunCount") + 1, ["LastRunAt"] = DateTime.UtcNow };
        // Only schedule workflows get a new NextRunAt, computed from now, so a late run moves on
        // to the next slot after now instead of firing again for the missed one.
        if (workflow.GetString("Trigger") == "schedule") run["NextRunAt"] = NextScheduledRun(config, DateTime.UtcNow);
        await _store.Update(Workflows, workflow.Id, run);
        return message;
    }

    private async Task<List<NexusRecord>> EnabledWorkflows(Guid channelId, string trigger)
    {
        return await _store.Find(Workflows, [NexusStore.Where("Channel", channelId), NexusStore.Where("Trigger", trigger), NexusStore.Where("IsEnabled", true)]);
    }

    /// <summary>A message holding one of a keyword workflow's words gets its answer in the thread (or by DM).</summary>
    private async Task RunKeywordWorkflows(NexusRecord channel, MessageDto message)
    {
        // DMs and messages that carry an AppName start no keyword workflow.
        if (IsDirect(channel) || !string.IsNullOrEmpty(message.AppName)) return;
        // Matching is a substring test on the lowercased body, so the keyword "help" also matches
        // "Helpful".
        string body = message.Body.ToLowerInvariant();
        foreach (NexusRecord workflow in await EnabledWorkflows(channel.Id, "keyword"))
        {
            WorkflowConfigDto config = Parse<WorkflowConfigDto>(workflow.GetString("Config")) ?? new();
            // A workflow runs once however many of its keywords match, and every matching workflow
            // posts its own answer.
            if (config.Keywords.Any(k => body.Contains(k))) await RunWorkflow(workflow, channel, message, message.AuthorId);
        }
    }

    /// <summary>A reaction workflow's emoji copies the message into its target channel.</summary>
    private async Task RunReactionWorkflows(NexusRecord channel, MessageDto message, string emoji, Guid userId)
    {
        foreach (NexusRecord workflow in await EnabledWorkflows(channel.Id, "reaction"))
        {
            WorkflowConfigDto config = Parse<WorkflowConfigDto>(workflow.GetString("Config")) ?? new();
            // A workflow is skipped when the emoji differs exactly, or when the target channel is
            // not found or is archived.
            if (config.Emoji != emoji || await _store.GetById(Channels, config.TargetChannelId ?? Guid.Empty) is not NexusRecord target || target.GetBool("IsArchived"))
                continue;
            // The copy carries a snapshot of the source message: its id, channel, author, body,
            // attachments and creation time.
            ForwardedFromDto forwarded = new()
            {
                MessageId = message.Id, ChannelId = channel.Id, ChannelName = channel.GetString("Name") ?? "",
                AuthorId = message.AuthorId, AuthorName = message.AuthorName, Body = message.Body,
                Attachments = message.Attachments, CreatedOn = message.CreatedOn,
            };
            // The workflow's text is posted with the forwarded message, by the workflow's creator
            // or, when there is none, by the person who reacted.
            await PostMessage(target, workflow.GetGuid("CreatedBy") ?? userId, workflow.GetString("Text") ?? "", null,
                new() { ["AppName"] = workflow.GetString("Name"), ["ForwardedFrom"] = Json(forwarded) }, null, false);
            // Reaction runs don't go through RunWorkflow, so RunCount and LastRunAt are updated
            // here.
            await _store.Update(Workflows, workflow.Id, new() { ["RunCount"] = IntOf(workflow, "RunCount") + 1, ["LastRunAt"] = DateTime.UtcNow });
        }
    }

    /// <summary>Join workflows greet the person who came in.</summary>
    private async Task RunJoinWorkflows(NexusRecord channel, Guid userId)
    {
        // Each enabled join workflow runs in turn with no trigger, so it posts in the channel even
        // when set to send as dm.
        foreach (NexusRecord workflow in await EnabledWorkflows(channel.Id, "join"))
            await RunWorkflow(workflow, channel, null, userId);
    }

    /// <summary>Scheduled workflows whose time has come, checked at most every SchedulerTickSeconds.</summary>
    private async Task RunDueWorkflows()
    {
        // Any call made before SchedulerTickSeconds have passed since the last pass started
        // returns at once.
        if (DateTime.UtcNow - _lastWorkflowRun < TimeSpan.FromSeconds(NexusAppConstants.SchedulerTickSeconds)) return;
        // The timestamp is set before the work, so a slow or failing pass still counts, and calls
        // that arrive during the pass return early.
        _lastWorkflowRun = DateTime.UtcNow;
        try
        {
            // Takes enabled schedule workflows whose NextRunAt lies before now, earliest first. At
            // most MaxScheduledPerPass run per pass, and the rest wait for a later pass.
            List<NexusRecord> due = await _store.Find(Workflows,
                [NexusStore.Where("Trigger", "schedule"), NexusStore.Where("IsEnabled", true), NexusStore.Where("NextRunAt", DateTime.UtcNow, AttributeCondition.LessThan)],
                "NextRunAt", null, NexusAppConstants.MaxScheduledPerPass);
            foreach (NexusRecord workflow in due)
            {
                // A workflow whose channel is missing or archived is passed over without a new
                // NextRunAt, so it stays due and is fetched again on later passes.
                if (await _store.GetById(Channels, workflow.GetGuid("Channel") ?? Guid.Empty) is NexusRecord channel && !channel.GetBool("IsArchived"))
                    await RunWorkflow(workflow, channel, null, workflow.GetGuid("CreatedBy") ?? Guid.Empty);
            }
        }
        catch (Exception e)
        {
            // Any failure ends the pass with a warning instead of reaching the caller. Workflows
            // already run in the pass keep their updates.
            _logger.LogWarning(e, "Nexus: scheduled workflows failed");
        }
    }

    #endregion

    #region Time helpers

    /// <summary>
    /// Returns null for a blank or unknown id so callers can fall back to UTC. Exceptions of other
    /// types still propagate.
    /// </summary>
    private static TimeZoneInfo? FindZone(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(id.Trim());
        }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException)
        {
            return null;
        }
    }

    /// <summary>"9:5" gives "09:05"; anything not a time of day gives null.</summary>
    private static string? NormalizeClock(string? value)
    {
        // Exactly one colon is needed and both parts must parse as integers in range. So "9:5"
        // gives "09:05", while "24:00", "9" and "9:05:00" give null.
        string[] parts = (value ?? "").Trim().Split(':');
        return parts.Length == 2 && int.TryParse(parts[0], out int h) && int.TryParse(parts[1], out int m) && h is >= 0 and < 24 && m is >= 0 and < 60
            ? $"{h:00}:{m:00}" : null;
    }

    /// <summary>The next time after fromUtc the schedule fires, in UTC.</summary>
    private static DateTime NextScheduledRun(WorkflowConfigDto config, DateTime fromUtc)
    {
        // A missing zone means UTC, and a missing or invalid time means 09:00.
        TimeZoneInfo zone = FindZone(config.TimeZone) ?? TimeZoneInfo.Utc;
        TimeSpan time = TimeSpan.Parse(NormalizeClock(config.Time) ?? "09:00", CultureInfo.InvariantCulture);
        DateTime local = TimeZoneInfo.ConvertTimeFromUtc(fromUtc, zone);
        // Checking eight days, today through a week ahead, covers a weekly run on today's weekday
        // whose time has already passed.
        for (int i = 0; i <= 7; i++)
        {
            // The candidate is a local wall-clock time: that day's date plus the configured time
            // of day.
            DateTime candidate = local.Date.AddDays(i) + time;
            // "weekly" compares Day with the DayOfWeek number, where Sunday is 0. Any other
            // frequency, including none, fires every day.
            bool day = config.Frequency switch
            {
                "weekdays" => candidate.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday),
                "weekly" => (int)candidate.DayOfWeek == config.Day,
                _ => true,
            };
            // Example: daily at 09:00 in UTC with fromUtc Monday 10:00 skips Monday 09:00 because
            // it is not after local, and returns Tuesday 09:00. Local times skipped by a forward
            // clock change are passed over.
            if (day && candidate > local && !zone.IsInvalidTime(candidate))
                return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(candidate, DateTimeKind.Unspecified), zone);
        }
        // This is reached only when no day in the window fits, such as a weekly Day outside 0 to
        // 6. The next run is then one day after fromUtc.
        return fromUtc.AddDays(1);
    }

    #endregion
}
