/*
 * Implements the AI-assisted actions of the Meridian component and the plumbing every action
 * shares. AnalyzeNote, SuggestNextSteps and GetBriefing each resolve the signed-in user and load
 * that user's rows through Query or FindOwned. They then build a plain-text context, send it
 * through AskLlm, and keep only the parts of the model's JSON reply that are well-formed, bounded
 * and point at rows the user owns. Public actions run inside Run, which returns the APIResult
 * carried by any MeridianResultException thrown from Fail, Db, Query, FindOwned or RequireUser.
 * Install and UnInstall walk the collection definitions phase by phase and stop at the first
 * provider failure.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;

using TalteRex.App.Meridian.Constants;
using TalteRex.App.Meridian.Helpers;
using TalteRex.App.Meridian.Interfaces;
using TalteRex.App.Meridian.Models;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.LLM;

namespace TalteRex.App.Meridian;

public partial class MeridianApp : TalteRexAppBase, IMeridianApp
{
    /// <summary>
    /// Used only to reach the current HTTP user in RequireUser, which copes with it or its
    /// HttpContext being null.
    /// </summary>
    private readonly IHttpContextAccessor _contextAccessor;
    /// <summary>
    /// Gateway to every provider action (database, authentication, LLM) and to installation
    /// storage; the constructor rejects null.
    /// </summary>
    private readonly IComponentContext _componentContext;
    private readonly ILogger<MeridianApp> _logger;
    /// <summary>
    /// Upper bound on how many state-change entries a task's Timeline keeps; SetTaskState drops the
    /// oldest entries beyond it.
    /// </summary>
    private const int MaxTimelineEntries = 200;

    /// <summary>
    /// Reads one of the user's notes and returns its open inline checkboxes plus model suggestions;
    /// nothing is written. Any kind other than note is rejected with DATA_NOT_VALID naming Kind,
    /// and a foreign or missing id fails in FindOwned with ITEM_NOT_FOUND.
    /// </summary>
    public Task<APIResult> AnalyzeNote(object obj) => Run(nameof(AnalyzeNote), async () =>
    {
        var userId = await RequireUser();
        var request = MeridianJson.Read<AiItemModel>(obj) ?? new AiItemModel();
        var note = await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", request.Id, userId);
        if (Text(note, "Kind") != "note")
        {
            throw Fail(ErrorCodes.Get().MeridianApp().DATA_NOT_VALID, "Kind");
        }
        var noteId = RowId(note);
        var body = Text(note, "Body") ?? "";
        // Open checkboxes parsed from the body are returned as OpenTodos and also listed in the
        // prompt so the model does not repeat them; checked ones are ignored.
        var openTodos = InlineTodos.Parse(body).Where(t => !t.Done).ToList();

        // Candidates worth linking: the rest of the inbox, newest first, bounded so a large
        // workspace does not blow up the prompt. The model chooses which of them are related;
        // it never gets to invent an id, which the stored values are validated against below.
        var others = (await Query("OBROVIK_APP_MERIDIAN_ITEMS", userId))
            .Where(i => RowId(i) != noteId)
            .OrderByDescending(i => MeridianJson.ToDate(MeridianJson.Get(i, "LastActivityAt")) ?? DateTime.MinValue)
            .Take(60)
            .ToList();
        // Only ids present here, which are the same 60 candidates shown to the model, are accepted
        // back as RelatedItemIds.
        var byId = others.ToDictionary(RowId);

        // The UTC offset is what turns "tomorrow at 10" into an instant on this user's clock.
        var localNow = DateTime.UtcNow.AddMinutes(request.TimeZoneOffsetMinutes);
        // The model sees local wall-clock time with its offset, e.g. an offset of -300 renders as
        // UTC-05:00, so DueAt values it resolves come back in local time and are converted by
        // LocalToUtc.
        var context = new StringBuilder();
        context.AppendLine($"Now: {localNow:dddd yyyy-MM-dd HH:mm} (local time, UTC{FormatOffset(request.TimeZoneOffsetMinutes)}).");
        context.AppendLine($"Note title: {Text(note, "Title")}");
        context.AppendLine($"Note tags: {Text(note, "Tags") ?? "(none)"}");
        context.AppendLine("Note text:");
        context.AppendLine("\"\"\"");
        // The body is capped at 6000 characters to bound the prompt; longer notes are analysed
        // from their start only.
        context.AppendLine(body.Length > 6000 ? body[..6000] : body);
        context.AppendLine("\"\"\"");
        context.AppendLine();
        context.AppendLine("Already written as checkboxes (do not repeat these as ActionItems):");
        context.AppendLine(openTodos.Count == 0 ? "(none)" : string.Join("\n", openTodos.Select(t => "- " + t.Text)));
        context.AppendLine();
        context.AppendLine("The user's other items (id | kind | title | tags):");
        // Each candidate line begins with its id so the model can copy it back verbatim into
        // RelatedItemIds.
        context.AppendLine(others.Count == 0 ? "(none)" : string.Join("\n", others.Select(c => $"{RowId(c)} | {Text(c, "Kind")} | {Text(c, "Title")} | {Text(c, "Tags") ?? ""}")));

        // ok is false when the provider failed, threw or returned blank text; message then holds
        // the reason.
        var (ok, content, message) = await AskLlm(
            "You are the assistant inside Meridian, a personal second-brain app. You read one note and surface what it implies. " +
            "Reply with a single JSON object and nothing else, in exactly this shape: " +
            "{\"ActionItems\":[\"...\"],\"SuggestedTasks\":[{\"Title\":\"...\",\"Reason\":\"...\"}],\"SuggestedReminders\":[{\"Title\":\"...\",\"DueAt\":\"yyyy-MM-ddTHH:mm or null\",\"Reason\":\"...\"}],\"RelatedItemIds\":[\"...\"]}. " +
            "ActionItems: small unresolved commitments stated in the text that are not already checkboxes, each under 12 words, at most 5. " +
            "SuggestedTasks: larger pieces of work worth tracking with a timer, at most 3. " +
            "SuggestedReminders: things tied to a date, a time or a follow-up, at most 3; DueAt is local time, resolved from the text against Now, or null when no time is implied. " +
            "RelatedItemIds: ids copied exactly from the list of other items that are clearly about the same subject, at most 5. " +
            "Titles are short and imperative. Reasons are one short sentence quoting or pointing at the note. " +
            "Use empty arrays when nothing fits; never invent content the note does not support.",
            context.ToString());

        // The model being unreachable is normal, not an error: the note still saves and the
        // client falls back to its rule-based parsing. AiMessage says why it is empty.
        var result = new Dictionary<string, object?>
        {
            ["OpenTodos"] = openTodos.Select(t => new Dictionary<string, object?> { ["Line"] = t.Line, ["Text"] = t.Text }).ToList(),
            ["ActionItems"] = new List<string>(),
            ["SuggestedTasks"] = new List<Dictionary<string, object?>>(),
            ["SuggestedReminders"] = new List<Dictionary<string, object?>>(),
            ["Related"] = new List<Dictionary<string, object?>>(),
            ["AiUsed"] = false
        };
        // A model that does not answer still yields a NOTE_ANALYZED success, with AiUsed false,
        // the parsed OpenTodos and empty suggestion lists.
        if (!ok)
        {
            result["AiMessage"] = message;
            return SuccessCodes.Get().MeridianApp().NOTE_ANALYZED.GetAPIResult(result);
        }

        // When no JSON object can be taken from the reply, the result is returned the same way,
        // with the AI_UNREADABLE message as AiMessage.
        var element = MeridianJson.ExtractObject(content);
        if (element == null)
        {
            result["AiMessage"] = ErrorCodes.Get().MeridianApp().AI_UNREADABLE.Message;
            return SuccessCodes.Get().MeridianApp().NOTE_ANALYZED.GetAPIResult(result);
        }
        var parsed = element.Value;

        // Keep the shape predictable and bounded regardless of how chatty the model is, and drop
        // anything that merely restates a checkbox already in the note or points at a dead id.
        var existingTodos = openTodos.Select(t => t.Text.ToLowerInvariant()).ToHashSet();
        // String entries only, trimmed, dropping blanks and any that equal an open checkbox
        // ignoring case, then de-duplicated ignoring case and capped at 5. Example: ["Email the
        // draft", "email the draft ", " "] with no checkboxes yields ["Email the draft"], since
        // the second trims to a case-insensitive duplicate and the third trims to empty.
        result["ActionItems"] = MeridianJson.Array(parsed, "ActionItems")
            .Where(e => e.ValueKind == JsonValueKind.String)
            .Select(e => e.GetString()!.Trim())
            .Where(s => s.Length > 0 && !existingTodos.Contains(s.ToLowerInvariant()))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(5)
            .ToList();

        // Entries without a Title are filtered out before the limit of 3 is taken, so malformed
        // entries do not use up the quota; titles are cut to 200 characters and Reason passes
        // through as given, possibly null.
        result["SuggestedTasks"] = MeridianJson.Array(parsed, "SuggestedTasks")
            .Where(e => e.ValueKind == JsonValueKind.Object && !string.IsNullOrEmpty(MeridianJson.Prop(e, "Title")))
            .Take(3)
            .Select(e => (Dictionary<string, object?>)new()
            {
                ["Title"] = Clip(MeridianJson.Prop(e, "Title")!, 200),
                ["Reason"] = MeridianJson.Prop(e, "Reason")
            })
            .ToList();

        // Reminders are filtered like tasks; DueAt is turned from the model's local wall-clock
        // text into a UTC round-trip string by LocalToUtc, and becomes null when missing, "null"
        // or unparseable.
        result["SuggestedReminders"] = MeridianJson.Array(parsed, "SuggestedReminders")
            .Where(e => e.ValueKind == JsonValueKind.Object && !string.IsNullOrEmpty(MeridianJson.Prop(e, "Title")))
            .Take(3)
            .Select(e => (Dictionary<string, object?>)new()
            {
                ["Title"] = Clip(MeridianJson.Prop(e, "Title")!, 200),
                ["DueAt"] = LocalToUtc(MeridianJson.Prop(e, "DueAt"), request.TimeZoneOffsetMinutes),
                ["Reason"] = MeridianJson.Prop(e, "Reason")
            })
            .ToList();

        // Ids must parse as Guids and be among the candidates in byId; duplicates are removed
        // before the cap of 5, and each survivor is returned as an ItemRef summary rather than a
        // bare id.
        result["Related"] = MeridianJson.Array(parsed, "RelatedItemIds")
            .Where(e => e.ValueKind == JsonValueKind.String)
            .Select(e => MeridianJson.ToGuid(e.GetString()))
            .Where(id => id != null && byId.ContainsKey(id.Value))
            .Select(id => id!.Value).Distinct().Take(5)
            .Select(id => (Dictionary<string, object?>)ItemRef(byId[id]))
            .ToList();
        // Set only after every list has been filled from the reply.
        result["AiUsed"] = true;

        return SuccessCodes.Get().MeridianApp().NOTE_ANALYZED.GetAPIResult(result);
    });

    /// <summary>
    /// Proposes next steps for one task without storing anything. Unlike AnalyzeNote, an
    /// unreachable model is an error here: AI_UNAVAILABLE is returned with the provider's reason,
    /// and a reply that yields no usable step returns AI_UNREADABLE.
    /// </summary>
    public Task<APIResult> SuggestNextSteps(object obj) => Run(nameof(SuggestNextSteps), async () =>
    {
        var userId = await RequireUser();
        var request = MeridianJson.Read<AiItemModel>(obj) ?? new AiItemModel();
        var task = await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", request.Id, userId);
        if (Text(task, "Kind") != "task")
        {
            throw Fail(ErrorCodes.Get().MeridianApp().DATA_NOT_VALID, "Kind");
        }
        var taskId = RowId(task);

        // Related items and existing subtasks are context only. The suggestions themselves are
        // returned, not stored, so they only become anything once the user chooses to create
        // them with the normal save action.
        var all = await Query("OBROVIK_APP_MERIDIAN_ITEMS", userId);
        // Every item of the user keyed by id, so link endpoints can be resolved to rows and links
        // to rows that no longer exist are dropped.
        var byId = all.ToDictionary(RowId);
        // Links count in either direction; for each one touching this task the other endpoint is
        // taken. Example: links A→T and T→B for task T give related [A, B] when both rows still
        // exist.
        var related = (await Query("OBROVIK_APP_MERIDIAN_LINKS", userId))
            .Where(l => MeridianJson.ToGuid(MeridianJson.Get(l, "SourceItem")) == taskId
                || MeridianJson.ToGuid(MeridianJson.Get(l, "TargetItem")) == taskId)
            .Select(l => MeridianJson.ToGuid(MeridianJson.Get(l, "SourceItem")) == taskId
                ? MeridianJson.ToGuid(MeridianJson.Get(l, "TargetItem"))
                : MeridianJson.ToGuid(MeridianJson.Get(l, "SourceItem")))
            .Where(id => id != null && byId.ContainsKey(id.Value))
            .Select(id => byId[id!.Value])
            .ToList();

        // Open subtasks come back directly and finished ones through doneSubtasks; both go into
        // the prompt and into the known set used to filter the reply.
        var subtasks = TodoTexts(task, includeDone: true, out var doneSubtasks);
        // Only the entry count of Timeline is used; the cast succeeds only when the stored value
        // is already a List<object>, and anything else counts as zero entries.
        var history = MeridianJson.Get(task, "Timeline") as List<object> ?? new();
        var context = new StringBuilder();
        context.AppendLine($"Task: {Text(task, "Title")}");
        // Status defaults to idle when unset, and the time spent is rendered by FormatDuration,
        // e.g. 5400 seconds as 1h 30m.
        context.AppendLine($"Status: {Text(task, "Status") ?? "idle"}; time spent: {FormatDuration(MeridianJson.ToInt(MeridianJson.Get(task, "TimeSpentSeconds"), 0))}; activity entries: {history.Count}");
        var description = Text(task, "Body");
        if (description != null)
        {
            context.AppendLine("Description:");
            context.AppendLine(Clip(description, 2000));
        }
        context.AppendLine("Open subtasks: " + (subtasks.Count == 0 ? "(none)" : string.Join("; ", subtasks)));
        context.AppendLine("Finished subtasks: " + (doneSubtasks.Count == 0 ? "(none)" : string.Join("; ", doneSubtasks)));
        // At most 5 linked items are described, each body cut to 1200 characters, so the prompt
        // stays bounded however many links exist.
        foreach (var item in related.Take(5))
        {
            context.AppendLine($"Linked {Text(item, "Kind")}: {Text(item, "Title")}");
            var linkedText = Text(item, "Body");
            if (linkedText != null)
            {
                context.AppendLine(Clip(linkedText, 1200));
            }
        }

        var (ok, content, message) = await AskLlm(
            "You help someone keep momentum on a task in their personal productivity app. Suggest the 3 to 5 most useful next concrete steps. " +
            "Each step is imperative, specific to this task, under 12 words, and does not repeat an existing subtask. " +
            "Reply with a single JSON object and nothing else: {\"Steps\":[\"...\"]}.",
            context.ToString());
        if (!ok)
        {
            throw Fail(ErrorCodes.Get().MeridianApp().AI_UNAVAILABLE, message ?? "");
        }

        // Suggestions equal to an open or finished subtask ignoring case are discarded, as are
        // blanks and case-insensitive duplicates, and at most 5 are kept.
        var known = subtasks.Concat(doneSubtasks).Select(s => s.ToLowerInvariant()).ToHashSet();
        var parsed = MeridianJson.ExtractObject(content);
        var steps = parsed == null
            ? new List<string>()
            : MeridianJson.Array(parsed.Value, "Steps")
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => Clip(e.GetString()!.Trim(), MaxTimelineEntries))
                .Where(s => s.Length > 0 && !known.Contains(s.ToLowerInvariant()))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(5)
                .ToList();
        // An empty list after filtering, whether from a reply without JSON or from every step
        // repeating a subtask, is reported as AI_UNREADABLE rather than as an empty success.
        if (steps.Count == 0)
        {
            throw Fail(ErrorCodes.Get().MeridianApp().AI_UNREADABLE);
        }
        return SuccessCodes.Get().MeridianApp().NEXT_STEPS_SUGGESTED.GetAPIResult(new Dictionary<string, object?> { ["Steps"] = steps });
    });

    /// <summary>
    /// Builds the daily briefing: rule-computed lists of running, overdue, due-today, due-soon and
    /// stalled work, plus a greeting, summary and focus item taken from today's cached model
    /// output, a fresh model call, or the rule-based fallback.
    /// </summary>
    public Task<APIResult> GetBriefing(object obj) => Run(nameof(GetBriefing), async () =>
    {
        var userId = await RequireUser();
        var request = MeridianJson.Read<GetBriefingModel>(obj) ?? new GetBriefingModel();
        // The offset in minutes is clamped to ±840 (±14 hours), so an out-of-range value cannot
        // push the local date days away.
        var offset = Math.Clamp(request.TimeZoneOffsetMinutes, -840, 840);

        // Everything the user sees is judged against their own day, so "today", "overdue" and
        // "due soon" are computed on their local clock and only then converted back to the UTC
        // instants they are stored in.
        var now = DateTime.UtcNow;
        var localNow = now.AddMinutes(offset);
        // UTC instant of the user's next local midnight. Example: offset 120 and now 21:30 UTC
        // give localNow 23:30; its date plus one day, minus 120 minutes, is 22:00 UTC on the same
        // UTC day, thirty minutes from now.
        var endOfTodayUtc = localNow.Date.AddDays(1).AddMinutes(-offset);
        // Due soon covers the three days after the end of local today, so in the example above it
        // ends at 22:00 UTC three days later.
        var soonUtc = endOfTodayUtc.AddDays(3);
        // The local date string is the cache key for the stored briefing.
        var day = localNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        var all = await Query("OBROVIK_APP_MERIDIAN_ITEMS", userId);
        // IsOpen excludes notes, finished tasks, completed to-dos and dismissed reminders; every
        // list below except the to-do scan works on this set.
        var open = all.Where(IsOpen).ToList();

        var running = open.Where(i => Text(i, "Status") == "running").ToList();
        // Buckets are disjoint by due instant: before now is overdue, from now to the end of local
        // today is due today, the following three days are due soon; items without a due date fall
        // in none. Overdue is ordered by priority descending, then earliest due first.
        var overdue = open.Where(i => Due(i) is { } d && d < now).OrderByDescending(Priority).ThenBy(Due).ToList();
        var dueToday = open.Where(i => Due(i) is { } d && d >= now && d < endOfTodayUtc).OrderBy(Due).ToList();
        var dueSoon = open.Where(i => Due(i) is { } d && d >= endOfTodayUtc && d < soonUtc).OrderBy(Due).ToList();
        // Tasks not running whose last activity is more than three days old, oldest first, at most
        // 5; a task with no LastActivityAt is never included.
        var cooling = open
            .Where(i => Text(i, "Kind") == "task" && Text(i, "Status") != "running")
            .Where(i => MeridianJson.ToDate(MeridianJson.Get(i, "LastActivityAt")) is { } t && t < now.AddDays(-3))
            .OrderBy(i => MeridianJson.ToDate(MeridianJson.Get(i, "LastActivityAt")))
            .Take(5).ToList();

        // To-dos are collected from all items, not only open ones: unchecked inline checkboxes
        // from note bodies and unfinished checklist entries of to-do items not marked completed,
        // each tagged with the id of its item.
        var todos = new List<Dictionary<string, object?>>();
        foreach (var item in all)
        {
            var kind = Text(item, "Kind");
            if (kind == "note")
            {
                todos.AddRange(
                    InlineTodos.Parse(Text(item, "Body"))
                        .Where(t => !t.Done)
                        .Select(t => (Dictionary<string, object?>)new() { ["ItemId"] = RowId(item), ["Text"] = t.Text }));
            }
            else if (kind == "todo" && !MeridianJson.ToBool(MeridianJson.Get(item, "Completed")))
            {
                todos.AddRange(TodoTexts(item, includeDone: false, out _)
                    .Select(t => (Dictionary<string, object?>)new() { ["ItemId"] = RowId(item), ["Text"] = t }));
            }
        }

        // First match wins: the most important overdue item (already sorted), any running item,
        // the highest-priority item due today, the most recently active paused item, then the
        // highest-priority open task; null when none exists.
        var ruleFocus = overdue.FirstOrDefault()
            ?? running.FirstOrDefault()
            ?? dueToday.OrderByDescending(Priority).FirstOrDefault()
            ?? open.Where(i => Text(i, "Status") == "paused")
                .OrderByDescending(i => MeridianJson.ToDate(MeridianJson.Get(i, "LastActivityAt"))).FirstOrDefault()
            ?? open.Where(i => Text(i, "Kind") == "task").OrderByDescending(Priority).FirstOrDefault();

        // Today's briefing is generated once and reused, so reopening the screen does not pay for
        // a fresh completion or change the wording the user was already reading. The Day key is
        // the local date, which makes "tomorrow" a cache miss without needing a TTL.
        var cachedRow = (await Query("OBROVIK_APP_MERIDIAN_BRIEFINGS", userId,
            new List<DatabaseQuerySearchItem> { Eq("Day", day) })).FirstOrDefault();
        // Refresh skips the cached narrative but keeps cachedRow, so a successful regeneration
        // overwrites today's row instead of adding another. A cached Content that does not come
        // back as a dictionary also leaves narrative null and triggers regeneration.
        var narrative = !request.Refresh && cachedRow != null
            ? MeridianJson.Get(cachedRow, "Content") as Dictionary<string, object?>
            : null;
        // Only model-written narratives are stored, so a narrative read from the cache is reported
        // as ai.
        var source = "ai";
        string? aiMessage = null;

        if (narrative == null)
        {
            var facts = BriefingFacts(localNow, offset, running, overdue, dueToday, dueSoon, cooling, todos, ruleFocus);
            var (ok, content, message) = await AskLlm(
                "You write the morning briefing in Meridian, a personal second-brain app. Write like a sharp, friendly chief of staff: conversational, warm, direct — never a bulleted list, no markdown. " +
                "Summary is 2 to 4 sentences: lead with what matters most right now, name items by their title, mention what is overdue or due today, and what the user was in the middle of. If nothing is pending, say so briefly and encourage capturing ideas. " +
                "Pick one focus item for right now from the ids given (prefer overdue, then running, then due today), or null. " +
                "Reply with a single JSON object and nothing else: {\"Greeting\":\"...\",\"Summary\":\"...\",\"FocusItemId\":\"id or null\",\"FocusReason\":\"one short sentence\"}.",
                facts);
            // The model failing, or a reply without a non-empty Summary, sends control to the
            // rule-based branch.
            var parsed = ok ? MeridianJson.ExtractObject(content) : null;
            var summary = parsed is { } p ? MeridianJson.Prop(p, "Summary") : null;
            if (parsed is { } p2 && !string.IsNullOrEmpty(summary))
            {
                // The model's focus id is kept only when it names an item in the current open set;
                // otherwise both id and reason come from the rule-based focus, so the reason and
                // the item come from the same source.
                var focusId = MeridianJson.ToGuid(MeridianJson.Prop(p2, "FocusItemId"));
                var focusExists = focusId != null && open.Any(i => RowId(i) == focusId.Value);
                narrative = new Dictionary<string, object?>
                {
                    ["Greeting"] = MeridianJson.Prop(p2, "Greeting") ?? Greeting(localNow),
                    ["Summary"] = summary,
                    ["FocusItemId"] = focusExists ? focusId : ruleFocus == null ? null : RowId(ruleFocus),
                    ["FocusReason"] = focusExists ? MeridianJson.Prop(p2, "FocusReason") : FocusReason(ruleFocus, now),
                    ["GeneratedAt"] = now.ToString("o")
                };
                // Content is stored serialized; Source is ai on this path.
                var data = new Dictionary<string, object?>
                {
                    ["Day"] = day,
                    ["Source"] = source,
                    ["Content"] = MeridianJson.Serialize(narrative)
                };
                // Updates today's row when one was found, including on Refresh, and inserts only
                // when none exists.
                if (cachedRow != null) await Update("OBROVIK_APP_MERIDIAN_BRIEFINGS", RowId(cachedRow), data);
                else await Insert("OBROVIK_APP_MERIDIAN_BRIEFINGS", data, userId);
            }
            else
            {
                // The rule-based narrative is not cached, so the next request on the same day
                // tries the model again. AiMessage carries AI_UNREADABLE when the model answered
                // unusably, or the provider's reason when it did not answer.
                source = "rules";
                aiMessage = ok ? ErrorCodes.Get().MeridianApp().AI_UNREADABLE.Message : message;
                narrative = new Dictionary<string, object?>
                {
                    ["Greeting"] = Greeting(localNow),
                    ["Summary"] = RuleSummary(running, overdue, dueToday, dueSoon, todos, offset),
                    ["FocusItemId"] = ruleFocus == null ? null : RowId(ruleFocus),
                    ["FocusReason"] = FocusReason(ruleFocus, now),
                    ["GeneratedAt"] = now.ToString("o")
                };
            }
        }

        // The focus item is resolved against the current state, not the cached one: a briefing
        // generated at 8am must not keep pointing at a task the user finished at noon. If that
        // item has dropped out of the open set, the cached reason no longer explains it.
        var focusItemId = MeridianJson.ToGuid(MeridianJson.Get(narrative, "FocusItemId"));
        var focusItem = focusItemId == null ? null : open.FirstOrDefault(i => RowId(i) == focusItemId.Value);
        Dictionary<string, object?>? focus = null;
        // Focus is an ItemRef of the live row with the stored reason attached under Reason; it
        // stays null when no focus id was chosen or the item is no longer open.
        if (focusItem != null)
        {
            focus = ItemRef(focusItem);
            focus["Reason"] = MeridianJson.ToText(MeridianJson.Get(narrative, "FocusReason"));
        }

        // The lists are rebuilt from live rows on every call; only Greeting, Summary, GeneratedAt
        // and the focus reason can come from the cache. OpenTodos carries the first 5 entries
        // while OpenTodoCount gives the full number.
        return SuccessCodes.Get().MeridianApp().BRIEFING_READY.GetAPIResult(new Dictionary<string, object?>
        {
            ["Day"] = day,
            ["Source"] = source,
            ["GeneratedAt"] = MeridianJson.Get(narrative, "GeneratedAt"),
            ["Greeting"] = MeridianJson.Get(narrative, "Greeting"),
            ["Summary"] = MeridianJson.Get(narrative, "Summary"),
            ["Focus"] = focus,
            ["Running"] = running.Select(ItemRef).ToList(),
            ["Overdue"] = overdue.Select(ItemRef).ToList(),
            ["DueToday"] = dueToday.Select(ItemRef).ToList(),
            ["DueSoon"] = dueSoon.Select(ItemRef).ToList(),
            ["Cooling"] = cooling.Select(ItemRef).ToList(),
            ["OpenTodoCount"] = todos.Count,
            ["OpenTodos"] = todos.Take(5).ToList(),
            ["AiMessage"] = aiMessage
        });
    });

    /// <summary>
    /// Tasks count as open unless done (a task with no Status is open), to-dos unless completed,
    /// reminders unless dismissed. Notes and any unknown kind are never open, so they never appear
    /// in the briefing lists.
    /// </summary>
    private static bool IsOpen(Dictionary<string, object?> item) => Text(item, "Kind") switch
    {
        "task" => Text(item, "Status") != "done",
        "todo" => !MeridianJson.ToBool(MeridianJson.Get(item, "Completed")),
        "reminder" => Text(item, "Status") != "dismissed",
        _ => false
    };

    /// <summary>
    /// The parsed DueAt, compared by callers against UTC instants; null when absent or unreadable.
    /// </summary>
    private static DateTime? Due(Dictionary<string, object?> item) =>
        MeridianJson.ToDate(MeridianJson.Get(item, "DueAt"));

    private static int Priority(Dictionary<string, object?> item) =>
        MeridianJson.ToInt(MeridianJson.Get(item, "Priority"));

    /// <summary>
    /// Renders the model's context: a local timestamp, one section per list, the to-do count with
    /// up to three examples, and the rule-based focus id as a hint. Each section shows at most 8
    /// lines, and each line carries the item id in brackets so the model can return it as
    /// FocusItemId.
    /// </summary>
    private static string BriefingFacts(
        DateTime localNow,
        int offset,
        List<Dictionary<string, object?>> running,
        List<Dictionary<string, object?>> overdue,
        List<Dictionary<string, object?>> dueToday,
        List<Dictionary<string, object?>> dueSoon,
        List<Dictionary<string, object?>> cooling,
        List<Dictionary<string, object?>> todos,
        Dictionary<string, object?>? suggestedFocus)
    {
        var context = new StringBuilder();
        context.AppendLine($"Local time now: {localNow:dddd d MMMM yyyy, HH:mm}.");
        string Section(string title, List<Dictionary<string, object?>> list)
        {
            string Line(Dictionary<string, object?> i)
            {
                // Due instants are shifted by the offset so the model reads local times; priority
                // appears only when above 0, e.g. 2 renders as ", priority 2/3".
                var due = Due(i) is { } d ? $", due {d.AddMinutes(offset):ddd d MMM HH:mm}" : "";
                var priority = Priority(i) > 0 ? $", priority {Priority(i)}/3" : "";
                return $"- [{RowId(i)}] {Text(i, "Kind")} \"{Text(i, "Title")}\"{due}{priority}";
            }
            // Empty lists print (none) under their title rather than leaving the section blank.
            return title + ":\n" + (list.Count == 0 ? "(none)" : string.Join("\n", list.Take(8).Select(Line))) + "\n";
        }
        context.Append(Section("Running now", running));
        context.Append(Section("Overdue", overdue));
        context.Append(Section("Due later today", dueToday));
        context.Append(Section("Due in the next 3 days", dueSoon));
        context.Append(Section("Tasks with no activity for 3+ days", cooling));
        context.AppendLine($"Open to-dos: {todos.Count}" + (todos.Count > 0 ? " — e.g. " + string.Join("; ", todos.Take(3).Select(t => MeridianJson.ToText(t["Text"]))) : ""));
        context.AppendLine($"Rule-based focus candidate: {(suggestedFocus == null ? "none" : RowId(suggestedFocus).ToString())}");
        return context.ToString();
    }

    /// <summary>
    /// Uses the local hour: up to 11 is morning, 12 to 16 afternoon, 17 onward evening.
    /// </summary>
    private static string Greeting(DateTime localNow) => localNow.Hour switch
    {
        < 12 => "Good morning",
        < 17 => "Good afternoon",
        _ => "Good evening"
    };

    // Deterministic fallback for when the model is unavailable or its answer cannot be used.
    private static string RuleSummary(
        List<Dictionary<string, object?>> running,
        List<Dictionary<string, object?>> overdue,
        List<Dictionary<string, object?>> dueToday,
        List<Dictionary<string, object?>> dueSoon,
        List<Dictionary<string, object?>> todos,
        int offset)
    {
        // One sentence per non-empty list in a fixed order (running, overdue, due today, due soon,
        // to-dos), joined with spaces; with nothing pending a fixed encouragement is returned.
        // Example: one running task and three overdue items give two sentences, the second naming
        // only the first overdue title.
        var parts = new List<string>();
        if (running.Count > 0)
        {
            parts.Add(running.Count == 1
                ? $"You're in the middle of \"{Text(running[0], "Title")}\"."
                : $"You have {running.Count} tasks running, including \"{Text(running[0], "Title")}\".");
        }
        if (overdue.Count > 0)
        {
            parts.Add(overdue.Count == 1
                ? $"\"{Text(overdue[0], "Title")}\" is overdue."
                : $"{overdue.Count} things are overdue, starting with \"{Text(overdue[0], "Title")}\".");
        }
        if (dueToday.Count > 0)
        {
            parts.Add(dueToday.Count == 1
                ? $"\"{Text(dueToday[0], "Title")}\" is due today."
                : $"{dueToday.Count} items are due today.");
        }
        if (dueSoon.Count > 0)
        {
            // dueSoon holds only items with a due instant, which backs the null-forgiving Value;
            // the weekday is shown on the local clock.
            var soon = Due(dueSoon[0])!.Value.AddMinutes(offset);
            parts.Add($"Coming up: \"{Text(dueSoon[0], "Title")}\" on {soon:dddd}" + (dueSoon.Count > 1 ? $" and {dueSoon.Count - 1} more." : "."));
        }
        if (todos.Count > 0)
        {
            parts.Add(todos.Count == 1
                ? "One open to-do is waiting in your inbox."
                : $"{todos.Count} open to-dos are waiting in your inbox.");
        }
        return parts.Count == 0
            ? "Your slate is clear. A good moment to capture what's on your mind."
            : string.Join(" ", parts);
    }

    /// <summary>
    /// Checked in order: overdue beats status, then running, then paused, then having any due date,
    /// and finally the priority wording, which matches the last rule of ruleFocus. A null item
    /// gives null.
    /// </summary>
    private static string? FocusReason(Dictionary<string, object?>? item, DateTime now)
    {
        if (item == null) return null;
        if (Due(item) is { } d && d < now)
        {
            return "It's overdue — clearing it first takes the most pressure off.";
        }
        return Text(item, "Status") switch
        {
            "running" => "You already have momentum on it.",
            "paused" => "You paused it recently; picking it back up is cheap now.",
            _ => Due(item) is not null ? "It has a deadline coming up." : "It's your highest-priority open task."
        };
    }

    /// <summary>
    /// Compact projection used in responses and briefing lists; DueAt is the parsed instant, not
    /// the stored text.
    /// </summary>
    private static Dictionary<string, object?> ItemRef(Dictionary<string, object?> item) => new()
    {
        ["Id"] = RowId(item),
        ["Kind"] = Text(item, "Kind"),
        ["Title"] = Text(item, "Title"),
        ["Status"] = Text(item, "Status"),
        ["DueAt"] = Due(item),
        ["Priority"] = Priority(item)
    };

    // Checklist entries on an item: the open ones are returned, the finished ones come out
    // through done when they are asked for.
    private static List<string> TodoTexts(Dictionary<string, object?> item, bool includeDone, out List<string> done)
    {
        var open = new List<string>();
        done = new List<string>();
        foreach (var todo in MeridianJson.Get(item, "Todos") as List<object> ?? new List<object>())
        {
            if (todo is not Dictionary<string, object?> entry) continue;
            var text = MeridianJson.ToText(MeridianJson.Get(entry, "Text"));
            if (text == null) continue;
            if (MeridianJson.ToBool(MeridianJson.Get(entry, "Done"))) { if (includeDone) done.Add(text); }
            else open.Add(text);
        }
        return open;
    }

    /// <summary>
    /// Keeps the first max characters; shorter text is returned unchanged.
    /// </summary>
    private static string Clip(string text, int max) => text.Length <= max ? text : text[..max];

    /// <summary>
    /// Signed hh:mm offset, e.g. -330 gives -05:30 and 0 gives +00:00.
    /// </summary>
    private static string FormatOffset(int minutes)
    {
        var span = TimeSpan.FromMinutes(Math.Abs(minutes));
        return (minutes < 0 ? "-" : "+") + span.ToString(@"hh\:mm");
    }

    /// <summary>
    /// Negative seconds count as zero. An hour or more shows whole hours and remaining minutes
    /// (5400 gives 1h 30m, 90000 gives 25h 0m); less shows minutes only, dropping seconds (59 gives
    /// 0m).
    /// </summary>
    private static string FormatDuration(int seconds)
    {
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return span.TotalHours >= 1 ? $"{(int)span.TotalHours}h {span.Minutes}m" : $"{span.Minutes}m";
    }

    // The model returns wall-clock times without an offset; they are compared against UTC
    // instants, so pin them to the offset the asking user has before comparing or storing them.
    private static string? LocalToUtc(string? value, int offsetMinutes)
    {
        // Blank input, or the literal text null which the AnalyzeNote prompt allows for DueAt,
        // means no due time.
        if (string.IsNullOrWhiteSpace(value) || value.Equals("null", StringComparison.OrdinalIgnoreCase)) return null;
        // Text that carries its own zone is converted as given: a trailing Z, a plus sign, or a
        // hyphen past the date part. In yyyy-MM-ddTHH:mm the last hyphen sits at index 7, so a
        // hyphen beyond index 9 can only begin a negative offset such as -05:00.
        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var asked)
            && (value.EndsWith("Z", StringComparison.OrdinalIgnoreCase) || value.Contains('+') || value.LastIndexOf('-') > 9))
        {
            return asked.UtcDateTime.ToString("o");
        }
        // Zone-less text is read as the user's wall clock and shifted back by the offset, e.g.
        // 10:00 with offset 120 becomes 08:00 UTC.
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
        {
            return DateTime.SpecifyKind(local.AddMinutes(-offsetMinutes), DateTimeKind.Utc).ToString("o");
        }
        // Unparseable text yields null, which AnalyzeNote passes through as a missing DueAt.
        return null;
    }

    // Calls the configured LLM provider. Returns the model's text or why there is none; the
    // callers decide what an unavailable model means for the thing they are doing.
    private async Task<(bool Ok, string? Content, string? Message)> AskLlm(string systemPrompt, string prompt)
    {
        // Every failure path, exceptions included, returns Ok false with a message instead of
        // throwing; the whole prompt goes in a single user message under the system prompt.
        try
        {
            var response = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().LLM().Chat,
                Data = new LLMChatRequestModel
                {
                    SystemPrompt = systemPrompt,
                    Messages = new List<LLMChatMessageModel> { new() { Role = "user", Content = prompt } },
                    MaxTokens = 900,
                    Temperature = 0.3
                }
            }, null);
            // The provider's own message and extra information go only to the warning log; the
            // caller sees the generic AI_UNAVAILABLE text.
            if (!response.Success)
            {
                _logger.LogWarning("[Meridian] LLM call failed: {Message} {Info}", response.Message, response.AdditionalErrorInformation);
                return (false, null, ErrorCodes.Get().MeridianApp().AI_UNAVAILABLE.Message);
            }
            var content = ReadLlmContent(response.Data);
            // A successful call with blank content counts as unreadable, so Ok true always comes
            // with non-blank Content.
            return string.IsNullOrWhiteSpace(content)
                ? (false, null, ErrorCodes.Get().MeridianApp().AI_UNREADABLE.Message)
                : (true, content, null);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "[Meridian] LLM call threw");
            return (false, null, ErrorCodes.Get().MeridianApp().AI_UNAVAILABLE.Message);
        }
    }

    // Various providers wrap their output differently, so accept the common shapes instead of
    // one provider's exact response class.
    private static string? ReadLlmContent(object? data)
    {
        // A plain string that does not start with { is the reply itself. A string starting with {
        // is first read as a wrapper exposing Content, Text or a nested Data; the JSON replies
        // these prompts ask for have none of those fields, so they fall back to the whole text.
        if (data == null) return null;
        if (data is string s && !s.TrimStart().StartsWith("{")) return s;
        try
        {
            if (data is string text)
            {
                using var document = JsonDocument.Parse(text);
                return ReadContentProperty(document.RootElement) ?? text;
            }
            // Non-string data is turned into a JsonElement by MeridianJson.ToElement and searched
            // the same way.
            return ReadContentProperty(MeridianJson.ToElement(data));
        }
        catch (Exception)
        {
            // When parsing throws, for instance on text that starts with { but is not valid JSON,
            // the object's ToString is used as the content.
            return data.ToString();
        }
    }

    /// <summary>
    /// A JSON string is the content. For objects, Content or Text wins; otherwise any property
    /// named Data in any letter case is searched recursively, e.g. {"Data":{"Content":"..."}}
    /// yields the inner text. Other kinds and objects without these fields give null.
    /// </summary>
    private static string? ReadContentProperty(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.String) return element.GetString();
        if (element.ValueKind != JsonValueKind.Object) return null;
        foreach (var field in new[] { "Content", "Text" })
        {
            if (MeridianJson.Prop(element, field) is { } value) return value;
        }
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, "Data", StringComparison.OrdinalIgnoreCase))
            {
                var nested = ReadContentProperty(property.Value);
                if (nested != null) return nested;
            }
        }
        return null;
    }

    /// <summary>
    /// Component code; UnInstall also passes it as the owner code when removing collection
    /// information.
    /// </summary>
    public override string GetCode()
    {
        return "OBROVIK_APP_MERIDIAN";
    }
    /// <summary>
    /// Loading needs no setup; it only marks the component as loaded.
    /// </summary>
    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// configs are ignored and success is always returned.
    /// </summary>
    public override APIResult SaveConfiguration(Dictionary<string, object>? configs)
    {
        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    /// <summary>
    /// Phases are handled independently: PreInstall does nothing, Schema creates each collection
    /// from its definition file, Data registers each definition's collection information, and any
    /// other phase reports success. The first failing provider result is returned as is, leaving
    /// later definitions unprocessed; exceptions become a GENERIC result.
    /// </summary>
    public override async Task<APIResult> Install(
        OBROVIKInstallationPhase phase,
        IComponentContext componentContext,
        Dictionary<string, object>? user = null)
    {
        try
        {
            if (phase == OBROVIKInstallationPhase.PreInstall)
            {
                return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
            }

            if (phase == OBROVIKInstallationPhase.Schema)
            {
                foreach (var definitionFile in MeridianCollections.DefinitionFiles)
                {
                    var result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                        Data = new CreateCollectionUsingDefinitionFileObjectModel
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(definitionFile)
                        }
                    }, null);

                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
            }

            if (phase == OBROVIKInstallationPhase.Data)
            {
                foreach (var definitionFile in MeridianCollections.DefinitionFiles)
                {
                    var result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                        Data = new InsertCollectionInformationModel
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(definitionFile)
                        }
                    }, null);

                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
            }

            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + e.Message);
        }
    }

    /// <summary>
    /// Walks MeridianCollections.UninstallOrder: the Data phase removes collection information
    /// registered under GetCode, the Schema phase deletes the collections. Each stops at and
    /// returns the first failed result; exceptions become a GENERIC result.
    /// </summary>
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            if (phase == OBROVIKUnInstallationPhase.PreUninstall)
            {
                return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
            }

            if (phase == OBROVIKUnInstallationPhase.Data)
            {
                foreach (var collection in MeridianCollections.UninstallOrder)
                {
                    var result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                        Data = new DeleteCollectionInformationModel { Code = GetCode(), CollectionName = collection }
                    }, null);

                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
            }

            if (phase == OBROVIKUnInstallationPhase.Schema)
            {
                foreach (var collection in MeridianCollections.UninstallOrder)
                {
                    var result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().DeleteCollection,
                        Data = new DeleteCollectionModel { Collection = collection }
                    }, null);

                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
            }

            return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + e.Message);
        }
    }

    public MeridianApp(
        IComponentContext componentContext,
        IHttpContextAccessor contextAccessor,
        ILogger<MeridianApp> logger)
    {
        // A missing component context fails construction immediately since every action goes
        // through it; the accessor and logger are stored unchecked.
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in MeridianApp");
        _contextAccessor = contextAccessor;
        _logger = logger;
    }

    // Every public action is wrapped in the same guard so a bad request or a database miss
    // comes back as an APIResult instead of an exception escaping the component.
    private sealed class MeridianResultException(APIResult result) : Exception(result.Message)
    {
        /// <summary>
        /// Carries the finished APIResult up through the action body so Run can return it
        /// unchanged.
        /// </summary>
        public APIResult Result { get; } = result;
    }

    /// <summary>
    /// Only builds the exception; callers throw it. The extra text, such as a field name, is
    /// attached through GetAPIResult.
    /// </summary>
    private static MeridianResultException Fail(ErrorCode code, string additional = "") => new(code.GetAPIResult(additional));

    /// <summary>
    /// Errors are mapped narrowest first: a MeridianResultException returns its carried result, a
    /// TalteRexException converts itself, and anything else is logged with the action name and
    /// returned as GENERIC with the exception message.
    /// </summary>
    private async Task<APIResult> Run(string action, Func<Task<APIResult>> body)
    {
        try
        {
            return await body();
        }
        catch (MeridianResultException e)
        {
            return e.Result;
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "[Meridian] {Action} failed", action);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(action + " failed: " + e.Message);
        }
    }

    // The component never trusts a UserId sent by the client: the signed-in user is resolved
    // through the authentication provider and every read and write is scoped to that user.
    private async Task<Guid> RequireUser()
    {
        // Any failure, whether a provider exception, a non-Guid result or Guid.Empty, ends in
        // NOT_SIGNED_IN. Without an HTTP context an empty ClaimsPrincipal is sent instead of null.
        try
        {
            var response = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().GetUserId,
                Data = new GetUserIdModel { User = _contextAccessor?.HttpContext?.User ?? new System.Security.Claims.ClaimsPrincipal() }
            }, null);
            if (response.Success && response.Data is Guid id && id != Guid.Empty)
            {
                return id;
            }
        }
        catch
        {
        }
        throw Fail(ErrorCodes.Get().MeridianApp().NOT_SIGNED_IN);
    }

    /// <summary>
    /// Runs a write action and turns any failure into a MeridianResultException carrying the
    /// provider's own result.
    /// </summary>
    private async Task<APIResult> Db(string action, object data)
    {
        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest { Action = action, Data = data }, null);
        if (!result.Success)
        {
            throw new MeridianResultException(result);
        }
        return result;
    }

    /// <summary>
    /// Equality that ignores case; Query uses it for the owner filter and GetBriefing for the Day
    /// key.
    /// </summary>
    private static DatabaseQuerySearchItem Eq(string name, object? value) => new()
    {
        Name = name,
        Condition = AttributeCondition.Equals,
        Value = value,
        CaseSensitive = false
    };

    // All collections are filtered by CreatedBy = user because the provider reads rows without
    // a user scope; this is the only thing keeping one user's notes away from another.
    private async Task<List<Dictionary<string, object?>>> Query(
        string collection,
        Guid userId,
        List<DatabaseQuerySearchItem>? conditions = null)
    {
        // The owner filter always comes first; extra conditions are appended to it and cannot
        // replace it.
        var parameters = new List<DatabaseQuerySearchItem> { Eq("CreatedBy", userId) };
        parameters.AddRange(conditions ?? new List<DatabaseQuerySearchItem>());

        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel
            {
                Collection = collection,
                Parameters = parameters,
                SelectSettings = new SelectSettings()
            }
        }, null);
        if (!result.Success)
        {
            // The provider reports no matching rows as a NO_DATA_FOUND failure; it is mapped to an
            // empty list, while any other failure aborts the action.
            if (result.ErrorCode == ErrorCodes.Get().Database().NO_DATA_FOUND.Code)
            {
                return new List<Dictionary<string, object?>>();
            }
            throw new MeridianResultException(result);
        }
        // Rows are normalized with ItemFields.Json for every collection queried, links and
        // briefings included.
        return MeridianJson.Rows(result.Data).Select(r => MeridianJson.Normalize(r, ItemFields.Json)).ToList();
    }

    private async Task<Dictionary<string, object?>> FindOwned(string collection, Guid id, Guid userId)
    {
        // An empty id, a failed lookup, a missing row and a row owned by another user all raise
        // the same ITEM_NOT_FOUND, so the response does not reveal whether another user's row
        // exists.
        if (id == Guid.Empty)
        {
            throw Fail(ErrorCodes.Get().MeridianApp().ITEM_NOT_FOUND);
        }
        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecordById,
            Data = new GetRecordByIdModel { Collection = collection, Id = id }
        }, null);
        var row = result.Success ? MeridianJson.Rows(result.Data).FirstOrDefault() : null;
        if (row == null)
        {
            throw Fail(ErrorCodes.Get().MeridianApp().ITEM_NOT_FOUND);
        }
        var item = MeridianJson.Normalize(row, ItemFields.Json);
        if (MeridianJson.ToGuid(MeridianJson.Get(item, "CreatedBy")) != userId)
        {
            throw Fail(ErrorCodes.Get().MeridianApp().ITEM_NOT_FOUND);
        }
        return item;
    }

    private async Task<Guid> Insert(string collection, Dictionary<string, object?> data, Guid userId)
    {
        // Null values are dropped, so a key set to null is simply not written. Without an id in
        // the provider's result the save fails with SAVE_FAILED naming the collection.
        var result = await Db(Actions.Get().Provider().Database().InsertRecord, new InsertRecordModel
        {
            Collection = collection,
            Data = data.Where(pair => pair.Value != null).ToDictionary(pair => pair.Key, pair => pair.Value!),
            UserId = userId
        });
        return MeridianJson.InsertedId(result.Data) ?? throw Fail(ErrorCodes.Get().MeridianApp().SAVE_FAILED, collection);
    }

    // Only the columns present in `data` are written, so a partial edit never resets the
    // fields the client did not send.
    private async Task Update(string collection, Guid id, Dictionary<string, object?> data)
    {
        // An empty change set makes no provider call.
        if (data.Count == 0) return;
        // Unlike Insert, null values are passed through to the provider; SetTaskState sends
        // RunningSince as null this way.
        await Db(Actions.Get().Provider().Database().UpdateRecordById, new UpdateRecordByIdModel
        {
            Collection = collection,
            Id = id,
            Data = data.ToDictionary(pair => pair.Key, pair => pair.Value)
        });
    }

    private async Task Delete(string collection, IEnumerable<Guid> ids)
    {
        // Empty ids are ignored and duplicates removed; with nothing left no call is made, and a
        // failed delete throws through Db.
        var list = ids.Where(id => id != Guid.Empty).Distinct().ToList();
        if (list.Count == 0) return;
        await Db(Actions.Get().Provider().Database().DeleteRecordsByIds, new DeleteRecordsByIdsModel
        {
            Collection = collection,
            Ids = list
        });
    }

    /// <summary>
    /// Rows without a parseable Id map to Guid.Empty instead of throwing.
    /// </summary>
    private static Guid RowId(IDictionary<string, object?> row) => MeridianJson.ToGuid(MeridianJson.Get(row, "Id")) ?? Guid.Empty;

    private static string? Text(IDictionary<string, object?> row, string column) => MeridianJson.ToText(MeridianJson.Get(row, column));
}
