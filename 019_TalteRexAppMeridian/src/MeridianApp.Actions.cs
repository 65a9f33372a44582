/*
 * Implements the workspace read and the write side of the Meridian component: loading all items
 * and links, creating or partially updating items, deleting items with their links, saving canvas
 * positions, moving tasks through timer states, and creating or removing links. Each action
 * resolves the signed-in user with RequireUser, checks every referenced row with FindOwned, and
 * writes through Insert, Update or Delete. SaveItem, SetTaskState and SaveLink return the row as
 * read back from the database. Inside SaveItem the tag, checklist and trigger normalizers run
 * after ApplyKindRules has stripped the fields the item's kind may not carry.
 */
using System.Text.Json;

using TalteRex.App.Meridian.Constants;
using TalteRex.App.Meridian.Helpers;
using TalteRex.App.Meridian.Models;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.App.Meridian;

// Read access to the user's whole workspace. The client builds its timeline, triggers and
// suggestions itself, so this is one round-trip instead of one per entity.
public partial class MeridianApp
{
    /// <summary>
    /// Links are returned only when both endpoints are among the user's current items, so an edge
    /// to a deleted row never reaches the client.
    /// </summary>
    public Task<APIResult> GetWorkspace(object obj) => Run(nameof(GetWorkspace), async () =>
    {
        var userId = await RequireUser();
        var items = await Query("OBROVIK_APP_MERIDIAN_ITEMS", userId);
        var ids = items.Select(RowId).ToHashSet();
        var links = (await Query("OBROVIK_APP_MERIDIAN_LINKS", userId))
            .Where(l => ids.Contains(MeridianJson.ToGuid(MeridianJson.Get(l, "SourceItem")) ?? Guid.Empty)
                && ids.Contains(MeridianJson.ToGuid(MeridianJson.Get(l, "TargetItem")) ?? Guid.Empty))
            .ToList();

        return SuccessCodes.Get().MeridianApp().WORKSPACE_LOADED.GetAPIResult(new Dictionary<string, object?>
        {
            ["Items"] = items,
            ["Links"] = links,
            // Lets the client sync its clock against the stored running timers.
            ["ServerTime"] = DateTime.UtcNow
        });
    });

    // Creates or updates one item. Only fields present in the request change, which is what
    // lets tag edits, checkbox toggles and position saves all go through the same action.
    public Task<APIResult> SaveItem(object obj) => Run(nameof(SaveItem), async () =>
    {
        var userId = await RequireUser();
        var request = MeridianJson.Read<SaveItemModel>(obj) ?? new SaveItemModel();
        // A non-empty Id means update, and the row must exist and belong to the user before
        // anything else runs; a missing or empty Id means create.
        var existing = request.Id is { } id && id != Guid.Empty
            ? await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", id, userId)
            : null;

        var invalid = new List<string>();
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // Only fields listed in ItemFields.Writable are accepted; unknown keys are dropped
        // silently, and every value that fails conversion is collected so one response names all
        // bad fields, comma-separated.
        foreach (var pair in request.Data ?? new Dictionary<string, JsonElement>())
        {
            if (!ItemFields.Writable.TryGetValue(pair.Key, out var type)) continue;
            if (!MeridianJson.TryConvert(type, pair.Value, out var converted))
            {
                invalid.Add(pair.Key);
                continue;
            }
            // The key is stored in ItemFields.Writable's spelling, so the column written is the
            // canonical name whatever case the client used.
            values[ItemFields.Writable.Keys.First(k => string.Equals(k, pair.Key, StringComparison.OrdinalIgnoreCase))] = converted;
        }
        if (invalid.Count > 0)
        {
            throw Fail(ErrorCodes.Get().MeridianApp().DATA_NOT_VALID, string.Join(",", invalid));
        }

        // Kind is fixed at creation: on update the stored kind wins (note if unset) and any Kind
        // in the request is removed; on create it is lower-cased and must be in ItemKinds.All.
        var kind = existing != null
            ? Text(existing, "Kind") ?? "note"
            : (MeridianJson.ToText(MeridianJson.Get(values, "Kind")) ?? "").ToLowerInvariant();
        if (existing != null)
        {
            values.Remove("Kind");
        }
        else if (!ItemKinds.All.Contains(kind))
        {
            throw Fail(ErrorCodes.Get().MeridianApp().DATA_NOT_VALID, "Kind");
        }
        else
        {
            values["Kind"] = kind;
        }

        // Title is required on create and, on update, only when the request sends it; a value that
        // ToText reads as null is rejected with REQUIRED_FIELD_MISSING.
        if (values.ContainsKey("Title") || existing == null)
        {
            var title = MeridianJson.ToText(MeridianJson.Get(values, "Title"));
            if (title == null)
            {
                throw Fail(ErrorCodes.Get().MeridianApp().REQUIRED_FIELD_MISSING, "Title");
            }
            values["Title"] = title;
        }
        if (values.ContainsKey("Tags"))
        {
            // Text that leaves no tag after cleaning stores null.
            values["Tags"] = NormalizeTags(MeridianJson.ToText(values["Tags"]));
        }
        if (values.ContainsKey("Priority"))
        {
            // Out-of-range priorities are pulled to the nearest bound, e.g. 7 becomes 3 and -1
            // becomes 0.
            values["Priority"] = Math.Clamp(MeridianJson.ToInt(values["Priority"]), 0, 3);
        }

        // Kind rules run before trigger and checklist normalization, so a trigger on anything but
        // a reminder is discarded rather than validated, and a new reminder's default time trigger
        // passes through NormalizeTrigger like one that was sent.
        ApplyKindRules(kind, values, existing);
        if (values.ContainsKey("Trigger"))
        {
            values["Trigger"] = await NormalizeTrigger(values["Trigger"]!, userId);
        }
        if (values.ContainsKey("Todos"))
        {
            values["Todos"] = NormalizeTodos(values["Todos"]!);
        }

        var now = DateTime.UtcNow;
        // Every save counts as activity, which feeds the inbox ordering in AnalyzeNote and the
        // cooling list of the briefing.
        values["LastActivityAt"] = now;

        Dictionary<string, object?>? link = null;
        Guid savedId;
        if (existing == null)
        {
            if (kind == "task")
            {
                // A new task starts with a one-entry timeline recording its creation and zero
                // seconds spent, which SetTaskState later appends to and adds elapsed time onto.
                values["Timeline"] = MeridianJson.Serialize(new[] { TimelineEntry(now, "created") });
                values["TimeSpentSeconds"] = 0;
            }
            if (request.SpawnedFrom is { } spawnParentId && spawnParentId != Guid.Empty)
            {
                // The parent is checked before the insert, so a foreign or missing parent fails
                // before the new item is written.
                await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", spawnParentId, userId);
            }
            var newId = savedId = await Insert("OBROVIK_APP_MERIDIAN_ITEMS", values, userId);
            if (request.SpawnedFrom is { } parentId && parentId != Guid.Empty)
            {
                // The spawned link points from the parent to the new item and is re-read so the
                // response holds the stored link row.
                var spawnedLink = await Insert("OBROVIK_APP_MERIDIAN_LINKS", new Dictionary<string, object?>
                {
                    ["SourceItem"] = parentId,
                    ["TargetItem"] = newId,
                    ["Kind"] = "spawned"
                }, userId);
                link = await FindOwned("OBROVIK_APP_MERIDIAN_LINKS", spawnedLink, userId);
            }
        }
        else
        {
            savedId = RowId(existing);
            // Partial update: only the keys left in values are written, plus LastActivityAt.
            await Update("OBROVIK_APP_MERIDIAN_ITEMS", savedId, values);
        }

        // Re-read so the client receives the normalized stored values rather than an echo of the
        // request.
        var saved = await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", savedId, userId);
        return SuccessCodes.Get().MeridianApp().ITEM_SAVED.GetAPIResult(new Dictionary<string, object?>
        {
            ["Item"] = saved,
            ["Link"] = link
        });
    });

    // The client sends exactly the fields each kind owns, but the same rules are enforced
    // here so a stale client cannot leave a task in a status it has no transition for.
    private static void ApplyKindRules(string kind, Dictionary<string, object?> values, Dictionary<string, object?>? existing)
    {
        switch (kind)
        {
            // Status, Completed and Trigger cannot be set on a task through a save; they change
            // only via SetTaskState, and a new task starts idle and not completed.
            case "task":
                values.Remove("Status");
                values.Remove("Completed");
                values.Remove("Trigger");
                if (existing == null)
                {
                    values["Status"] = "idle";
                    values["Completed"] = false;
                }
                break;
            case "reminder":
                values.Remove("Todos");
                // Reminder status is lower-cased and must be pending, fired or dismissed; anything
                // else is rejected, and an absent status leaves the stored one untouched on
                // update.
                var reminderStatus = MeridianJson.ToText(MeridianJson.Get(values, "Status"))?.ToLowerInvariant();
                if (reminderStatus != null && reminderStatus is not ("pending" or "fired" or "dismissed"))
                {
                    throw Fail(ErrorCodes.Get().MeridianApp().DATA_NOT_VALID, "Status");
                }
                values.Remove("Status");
                if (reminderStatus != null)
                {
                    values["Status"] = reminderStatus;
                }
                // Example: a dismissed reminder saved with a different DueAt and no Status becomes
                // pending; the same save sending Status dismissed stays dismissed; a save with an
                // unchanged DueAt keeps its status. A new reminder starts pending unless the
                // request gives a status.
                var dueChanged = existing != null && values.ContainsKey("DueAt")
                    && MeridianJson.ToDate(values["DueAt"]) != MeridianJson.ToDate(MeridianJson.Get(existing, "DueAt"));
                // Editing a reminder re-arms it even when it had been dismissed or fired,
                // unless this same save is dismissing it again.
                if (existing == null || (dueChanged && reminderStatus == null))
                {
                    values["Status"] = reminderStatus ?? "pending";
                }
                // A new reminder without a trigger gets a time trigger.
                if (existing == null && !values.ContainsKey("Trigger"))
                {
                    values["Trigger"] = MeridianJson.Serialize(new Dictionary<string, object?> { ["Type"] = "time" });
                }
                break;
            // To-do items keep their checklist, completion and due date but carry no trigger or
            // status.
            case "todo":
                values.Remove("Trigger");
                values.Remove("Status");
                break;
            // Notes and any other kind lose every trigger, status, checklist, completion and due
            // field.
            default:
                values.Remove("Trigger");
                values.Remove("Status");
                values.Remove("Todos");
                values.Remove("Completed");
                values.Remove("DueAt");
                break;
        }
    }

    private static string? NormalizeTags(string? tags)
    {
        // Splits on commas, strips leading # signs, lower-cases and de-duplicates in first-seen
        // order. Example: " #Work, work ,,Home" becomes "work,home"; input that leaves nothing
        // becomes null.
        if (string.IsNullOrWhiteSpace(tags)) return null;
        var cleaned = tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => t.TrimStart('#').Trim().ToLowerInvariant())
            .Where(t => t.Length > 0).Distinct().ToList();
        return cleaned.Count == 0 ? null : string.Join(",", cleaned);
    }

    // Todo rows are kept as JSON: checking one off should not require parsing arbitrary markdown.
    private static string? NormalizeTodos(object stored)
    {
        // A value that is not a list after ParseStored clears the checklist to null. Entries
        // without text are dropped; ids are kept or generated as the first 12 hex digits of a new
        // Guid, text is cut to 500 characters and priority clamped to 0 to 3.
        if (MeridianJson.ParseStored(stored) is not List<object?> list) return null;
        var todos = new List<Dictionary<string, object?>>();
        foreach (var entry in list.OfType<Dictionary<string, object?>>())
        {
            var text = MeridianJson.ToText(MeridianJson.Get(entry, "Text"));
            if (text == null) continue;
            todos.Add(new()
            {
                ["Id"] = MeridianJson.ToText(MeridianJson.Get(entry, "Id")) ?? Guid.NewGuid().ToString("N")[..12],
                ["Text"] = text.Length > 500 ? text[..500] : text,
                ["Done"] = MeridianJson.ToBool(MeridianJson.Get(entry, "Done")),
                ["Priority"] = Math.Clamp(MeridianJson.ToInt(MeridianJson.Get(entry, "Priority")), 0, 3)
            });
        }
        return MeridianJson.Serialize(todos);
    }

    private async Task<string> NormalizeTrigger(object stored, Guid userId)
    {
        var trigger = MeridianJson.ParseStored(stored) as Dictionary<string, object?> ?? new Dictionary<string, object?>();
        // Type defaults to time and is lower-cased; only types in TriggerTypes are accepted, and
        // only the fields each type needs are copied, so any other keys sent are discarded.
        var type = (MeridianJson.ToText(MeridianJson.Get(trigger, "Type")) ?? "time").ToLowerInvariant();
        if (!TriggerTypes.Contains(type))
        {
            throw Fail(ErrorCodes.Get().MeridianApp().DATA_NOT_VALID, "Trigger");
        }
        var result = new Dictionary<string, object?> { ["Type"] = type };
        if (type == "tag-open")
        {
            // Keeps only the first tag after NormalizeTags, e.g. "#Work, home" becomes work; no
            // usable tag is REQUIRED_FIELD_MISSING.
            var tag = NormalizeTags(MeridianJson.ToText(MeridianJson.Get(trigger, "Tag")))?.Split(',')[0];
            result["Tag"] = tag ?? throw Fail(ErrorCodes.Get().MeridianApp().REQUIRED_FIELD_MISSING, "Tag");
        }
        else if (type == "task-resume")
        {
            // Needs the id of a task the user owns; a missing id, a foreign or missing row and a
            // non-task are each rejected.
            if (MeridianJson.ToGuid(MeridianJson.Get(trigger, "ItemId")) is not { } taskId)
            {
                throw Fail(ErrorCodes.Get().MeridianApp().REQUIRED_FIELD_MISSING, "ItemId");
            }
            var target = await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", taskId, userId);
            if (Text(target, "Kind") != "task")
            {
                throw Fail(ErrorCodes.Get().MeridianApp().DATA_NOT_VALID, "ItemId");
            }
            result["ItemId"] = taskId;
        }
        return MeridianJson.Serialize(result);
    }

    // Deleting an item also removes its links so no edge points at a missing row.
    public Task<APIResult> DeleteItem(object obj) => Run(nameof(DeleteItem), async () =>
    {
        var userId = await RequireUser();
        var request = MeridianJson.Read<ItemIdModel>(obj) ?? new ItemIdModel();
        var item = await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", request.Id, userId);
        var id = RowId(item);

        // Links touching the item in either direction are removed before the item itself, and
        // their ids are returned so the client can drop those edges too.
        var links = (await Query("OBROVIK_APP_MERIDIAN_LINKS", userId))
            .Where(l => MeridianJson.ToGuid(MeridianJson.Get(l, "SourceItem")) == id
                || MeridianJson.ToGuid(MeridianJson.Get(l, "TargetItem")) == id)
            .Select(RowId).ToList();
        await Delete("OBROVIK_APP_MERIDIAN_LINKS", links);
        await Delete("OBROVIK_APP_MERIDIAN_ITEMS", new[] { id });

        return SuccessCodes.Get().MeridianApp().ITEM_DELETED.GetAPIResult(new Dictionary<string, object?>
        {
            ["Id"] = id,
            ["LinkIds"] = links
        });
    });

    // Canvas layout. One action covers a whole drag selection as well as a single card
    // so the client can persist positions without awaiting a round trip per node.
    public Task<APIResult> MoveItems(object obj) => Run(nameof(MoveItems), async () =>
    {
        var userId = await RequireUser();
        var request = MeridianJson.Read<MoveItemsModel>(obj) ?? new MoveItemsModel();
        // Positions without an id are ignored and, for repeated ids, the last one sent wins.
        var positions = (request.Positions ?? new List<ItemPositionModel>())
            .Where(p => p.Id != Guid.Empty)
            .GroupBy(p => p.Id)
            .Select(g => g.Last())
            .ToList();
        if (positions.Count == 0)
        {
            return SuccessCodes.Get().MeridianApp().ITEMS_MOVED.GetAPIResult(0);
        }
        // For one position FindOwned throws ITEM_NOT_FOUND when the item is missing or foreign,
        // otherwise the set holds that id; for several, the user's ids are loaded once and
        // positions for other ids are skipped without error.
        var owned = positions.Count == 1
            ? new HashSet<Guid> { (await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", positions[0].Id, userId)) is var _ ? positions[0].Id : Guid.Empty }
            : (await Query("OBROVIK_APP_MERIDIAN_ITEMS", userId)).Select(RowId).ToHashSet();

        var moved = 0;
        // Each position is its own update call; the count returned covers only positions actually
        // written.
        foreach (var position in positions.Where(p => owned.Contains(p.Id)))
        {
            await Update("OBROVIK_APP_MERIDIAN_ITEMS", position.Id, new Dictionary<string, object?>
            {
                ["CanvasX"] = position.X,
                ["CanvasY"] = position.Y
            });
            moved++;
        }
        return SuccessCodes.Get().MeridianApp().ITEMS_MOVED.GetAPIResult(moved);
    });

    // Start, pause, resume, stop, done and reopen. The elapsed time is accumulated here from
    // the stored running timestamp rather than trusting the client's clock for the total.
    public Task<APIResult> SetTaskState(object obj) => Run(nameof(SetTaskState), async () =>
    {
        var userId = await RequireUser();
        var request = MeridianJson.Read<SetTaskStateModel>(obj) ?? new SetTaskStateModel();
        var task = await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", request.Id, userId);
        if (Text(task, "Kind") != "task")
        {
            throw Fail(ErrorCodes.Get().MeridianApp().DATA_NOT_VALID, "Kind");
        }
        var action = (request.Action ?? "").Trim().ToLowerInvariant();
        var current = Text(task, "Status") ?? "idle";
        var now = DateTime.UtcNow;
        var spent = MeridianJson.ToInt(MeridianJson.Get(task, "TimeSpentSeconds"));
        var runningSince = MeridianJson.ToDate(MeridianJson.Get(task, "RunningSince"));

        // Seconds since RunningSince, counted only while the task is running and never negative.
        // Example: 600 seconds spent and running for 90 more, pause stores 690.
        int Elapsed() => current == "running" && runningSince is { } since
            ? (int)Math.Max(0, (now - since).TotalSeconds) : 0;

        var values = new Dictionary<string, object?>();
        // Allowed: start from idle or stopped, resume from paused, pause from running, stop from
        // running or paused, done from anything not done, reopen from done. Any other pair fails
        // with INVALID_TASK_TRANSITION and the text current:action, e.g. paused:start.
        switch (action)
        {
            case "start" when current is "idle" or "stopped":
            case "resume" when current is "paused":
                values["Status"] = "running";
                // Marks the start of the current run; Elapsed measures from it at the next pause,
                // stop or done.
                values["RunningSince"] = now;
                break;
            case "pause" when current == "running":
                values["Status"] = "paused";
                values["TimeSpentSeconds"] = spent + Elapsed();
                values["RunningSince"] = null;
                break;
            case "stop" when current is "running" or "paused":
                values["Status"] = "stopped";
                values["TimeSpentSeconds"] = spent + Elapsed();
                values["RunningSince"] = null;
                break;
            case "done" when current != "done":
                values["Status"] = "done";
                values["Completed"] = true;
                // Finishing a running task banks its running time; finishing a task in any other
                // state adds nothing, since Elapsed is then zero.
                values["TimeSpentSeconds"] = spent + Elapsed();
                values["RunningSince"] = null;
                break;
            case "reopen" when current == "done":
                // Reopening returns to stopped when time has been recorded, else to idle; start
                // accepts both.
                values["Status"] = spent > 0 ? "stopped" : "idle";
                values["Completed"] = false;
                break;
            default:
                throw Fail(ErrorCodes.Get().MeridianApp().INVALID_TASK_TRANSITION, $"{current}:{action}");
        }

        var history = MeridianJson.ParseStored(MeridianJson.Get(task, "Timeline")) as List<object?> ?? new List<object?>();
        // The action name is appended and only the newest MaxTimelineEntries are kept: with 200
        // stored, the new entry makes 201 and the oldest is skipped.
        history.Add(TimelineEntry(now, action));
        values["Timeline"] = MeridianJson.Serialize(history.Skip(Math.Max(0, history.Count - MaxTimelineEntries)));
        values["LastActivityAt"] = now;

        var id = RowId(task);
        await Update("OBROVIK_APP_MERIDIAN_ITEMS", id, values);
        // Re-read so the response shows the stored status, total and timeline.
        var updated = await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", id, userId);
        return SuccessCodes.Get().MeridianApp().TASK_STATE_CHANGED.GetAPIResult(updated);
    });

    /// <summary>
    /// At is written in the round-trip "o" format of the UTC instant passed in.
    /// </summary>
    private static Dictionary<string, object?> TimelineEntry(DateTime at, string state) => new()
    {
        ["At"] = at.ToString("o"),
        ["State"] = state
    };

    public Task<APIResult> SaveLink(object obj) => Run(nameof(SaveLink), async () =>
    {
        var userId = await RequireUser();
        var request = MeridianJson.Read<SaveLinkModel>(obj) ?? new SaveLinkModel();
        // A self-link is rejected first, which also catches two empty ids; both endpoints must
        // then be items the user owns.
        if (request.SourceItem == request.TargetItem)
        {
            throw Fail(ErrorCodes.Get().MeridianApp().DATA_NOT_VALID, "TargetItem");
        }
        await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", request.SourceItem, userId);
        await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", request.TargetItem, userId);

        // Kind defaults to related, is trimmed and lower-cased, and must be in LinkKinds.All.
        var kind = (request.Kind ?? "related").Trim().ToLowerInvariant();
        if (!LinkKinds.All.Contains(kind))
        {
            throw Fail(ErrorCodes.Get().MeridianApp().DATA_NOT_VALID, "Kind");
        }

        // The same pair in either direction is one link.
        var links = await Query("OBROVIK_APP_MERIDIAN_LINKS", userId);
        var existing = links.FirstOrDefault(l =>
        {
            var source = MeridianJson.ToGuid(MeridianJson.Get(l, "SourceItem"));
            var target = MeridianJson.ToGuid(MeridianJson.Get(l, "TargetItem"));
            return (source == request.SourceItem && target == request.TargetItem)
                || (source == request.TargetItem && target == request.SourceItem);
        });
        // An existing pair is returned unchanged, keeping its stored direction and kind even when
        // the request asked for a different kind.
        if (existing != null)
        {
            return SuccessCodes.Get().MeridianApp().LINK_SAVED.GetAPIResult(existing);
        }

        // A new link is stored in the direction the request gives.
        var linkId = await Insert("OBROVIK_APP_MERIDIAN_LINKS", new Dictionary<string, object?>
        {
            ["SourceItem"] = request.SourceItem,
            ["TargetItem"] = request.TargetItem,
            ["Kind"] = kind
        }, userId);
        var saved = await FindOwned("OBROVIK_APP_MERIDIAN_LINKS", linkId, userId);
        return SuccessCodes.Get().MeridianApp().LINK_SAVED.GetAPIResult(saved);
    });

    public Task<APIResult> DeleteLink(object obj) => Run(nameof(DeleteLink), async () =>
    {
        var userId = await RequireUser();
        var request = MeridianJson.Read<ItemIdModel>(obj) ?? new ItemIdModel();
        // Ownership is checked on the link row itself, so a link the user does not own is
        // ITEM_NOT_FOUND; the response carries the deleted id.
        var link = await FindOwned("OBROVIK_APP_MERIDIAN_LINKS", request.Id, userId);
        await Delete("OBROVIK_APP_MERIDIAN_LINKS", new[] { RowId(link) });
        return SuccessCodes.Get().MeridianApp().LINK_DELETED.GetAPIResult(RowId(link));
    });
}
