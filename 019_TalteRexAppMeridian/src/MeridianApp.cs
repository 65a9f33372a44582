/*
 * Implements a per-user workspace plug-in: each public operation resolves the signed-in user,
 * reads and writes rows in the items, links and briefings collections through the host's database
 * provider, and returns an APIResult with a stable code. Every operation body runs inside Run, so
 * helpers report bad input by throwing Fail(...), which becomes a result rather than an exception.
 * Reads go through Query, filtered by CreatedBy, or FindOwned, which rejects other users' rows, so
 * ownership is settled before any write. Assistant operations turn those rows into a prompt, call
 * the language-model provider through AskLlm, and keep only reply parts that match known items or
 * pass input limits.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using TalteRex.App.Meridian.Constants;
using TalteRex.App.Meridian.Helpers;
using TalteRex.App.Meridian.Interfaces;
using TalteRex.App.Meridian.Models;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.LLM;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.Meridian;

/// <summary>
/// Besides the host base class, the class keeps no mutable state of its own; every call starts from
/// the database, so concurrent requests share nothing but the injected services.
/// </summary>
public class MeridianApp : TalteRexAppBase, IMeridianApp
{
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly IComponentContext _componentContext;
    private readonly ILogger<MeridianApp> _logger;

    /// <summary>
    /// The component context is mandatory because every database, authentication and language-model
    /// call goes through its Actions; the HTTP context accessor and logger are stored as given.
    /// </summary>
    public MeridianApp(IComponentContext componentContext, IHttpContextAccessor contextAccessor, ILogger<MeridianApp> logger)
    {
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in MeridianApp");
        _contextAccessor = contextAccessor;
        _logger = logger;
    }

    /// <summary>
    /// Allowed trigger types, matched case-insensitively; NormalizeTrigger lowercases the type
    /// before the lookup and rejects anything outside this set.
    /// </summary>
    private static readonly HashSet<string> TriggerTypes = new(StringComparer.OrdinalIgnoreCase) { "time", "tag-open", "task-resume" };

    /// <summary>
    /// Cap on a task's Timeline list; SetTaskState keeps only the newest entries. With 200 stored
    /// entries, a new action makes 201 and the oldest one is dropped.
    /// </summary>
    private const int MaxTimelineEntries = 200;

    #region Lifecycle

    public override string GetCode() => "OBROVIK_APP_MERIDIAN";

    /// <summary>
    /// Marks the component as loaded; there is nothing to read or prepare at load time.
    /// </summary>
    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult(null);
    }

    /// <summary>
    /// The app has no settings of its own, so any configuration is accepted and discarded with a
    /// success code.
    /// </summary>
    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult(null);
    }

    /// <summary>
    /// The host calls this once per phase. PreInstall needs no work, Schema creates each
    /// collection from its definition file, Data registers the collection information from the same
    /// files, and any other phase just reports the component as installed.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
    {
        try
        {
            if (phase == OBROVIKInstallationPhase.PreInstall)
            {
                return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult(null);
            }
            if (phase == OBROVIKInstallationPhase.Schema)
            {
                // Collections are created in the order of DefinitionFiles, and the loop returns
                // the first failing provider result unchanged, leaving later collections
                // uncreated.
                foreach (var file in MeridianCollections.DefinitionFiles)
                {
                    var result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                        Data = new CreateCollectionUsingDefinitionFileObjectModel { CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(file) },
                    });
                    // The provider's own result is returned, so the host sees its error code
                    // rather than a generic one.
                    if (!result.Success) return result;
                }
                return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult(null);
            }
            if (phase == OBROVIKInstallationPhase.Data)
            {
                // The Data phase re-reads the same definition files, so the Schema and Data phases
                // always cover the same set of collections.
                foreach (var file in MeridianCollections.DefinitionFiles)
                {
                    var result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                        Data = new InsertCollectionInformationModel { CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(file) },
                    });
                    if (!result.Success) return result;
                }
                return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult(null);
            }
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult(null);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Mirror of Install: the Data phase removes collection information registered under this app's
    /// code, and the Schema phase drops the collections, both walking UninstallOrder and stopping
    /// at the first failure.
    /// </summary>
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            if (phase == OBROVIKUnInstallationPhase.PreUninstall)
            {
                return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult(null);
            }
            if (phase == OBROVIKUnInstallationPhase.Data)
            {
                foreach (var collection in MeridianCollections.UninstallOrder)
                {
                    var result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                        Data = new DeleteCollectionInformationModel { Code = GetCode(), CollectionName = collection },
                    });
                    if (!result.Success) return result;
                }
                return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult(null);
            }
            if (phase == OBROVIKUnInstallationPhase.Schema)
            {
                foreach (var collection in MeridianCollections.UninstallOrder)
                {
                    var result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().DeleteCollection,
                        Data = new DeleteCollectionModel { Collection = collection },
                    });
                    if (!result.Success) return result;
                }
                return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult(null);
            }
            return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult(null);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
        }
    }

    #endregion

    #region Workspace

    public Task<APIResult> GetWorkspace(object obj)
    {
        // Returns every item the user owns and the links among them, plus the server's UTC time so
        // the client can compare its own clock with due dates and running timers.
        return Run(nameof(GetWorkspace), async () =>
        {
            var userId = await RequireUser();

            var items = await Query("OBROVIK_APP_MERIDIAN_ITEMS", userId);
            // The set of the user's item ids is used to drop links whose source or target is
            // missing from that set, such as a link whose item row no longer exists.
            var ids = items.Select(RowId).ToHashSet();
            var links = await Query("OBROVIK_APP_MERIDIAN_LINKS", userId);
            var visibleLinks = links
                .Where(l => ids.Contains(MeridianJson.ToGuid(MeridianJson.Get(l, "SourceItem")) ?? Guid.Empty)
                    && ids.Contains(MeridianJson.ToGuid(MeridianJson.Get(l, "TargetItem")) ?? Guid.Empty))
                .ToList();

            var workspace = new Dictionary<string, object?>
            {
                ["Items"] = items,
                ["Links"] = visibleLinks,
                ["ServerTime"] = DateTime.UtcNow,
            };

            return SuccessCodes.Get().MeridianApp().WORKSPACE_LOADED.GetAPIResult(workspace);
        });
    }

    #endregion

    #region Items

    public Task<APIResult> SaveItem(object obj)
    {
        // Creates an item when Id is absent or empty, otherwise updates the user's existing item;
        // an Id belonging to another user fails with ITEM_NOT_FOUND before anything is written.
        return Run(nameof(SaveItem), async () =>
        {
            var userId = await RequireUser();
            var request = MeridianJson.Read<SaveItemModel>(obj) ?? new SaveItemModel();

            var existing = request.Id is null || request.Id == Guid.Empty ? null : await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", request.Id.Value, userId);

            // Keys absent from ItemFields.Writable are skipped silently, while writable keys whose
            // value cannot be converted to the declared type are collected and rejected together,
            // naming every bad key in one error.
            var unknown = new List<string>();
            var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in request.Data ?? [])
            {
                if (!ItemFields.Writable.TryGetValue(pair.Key, out var type)) continue;
                if (!MeridianJson.TryConvert(type, pair.Value, out var converted)) { unknown.Add(pair.Key); continue; }
                // The value is stored under the key spelling held in ItemFields.Writable, so later
                // lookups such as "Title" or "Kind" find it whatever casing the client used.
                values[ItemFields.Writable.Keys.First(k => string.Equals(k, pair.Key, StringComparison.OrdinalIgnoreCase))] = converted;
            }
            if (unknown.Count > 0)
            {
                throw Fail(ErrorCodes.Get().MeridianApp().DATA_NOT_VALID, string.Join(",", unknown));
            }

            string kind;
            // An item's kind is fixed at creation: on update any sent Kind is removed, and a
            // stored row with no Kind is treated as a note.
            if (existing is not null)
            {
                kind = Text(existing, "Kind") ?? "note";
                values.Remove("Kind");
            }
            else
            {
                // On create the kind is required and lowercased, so "Task" is accepted and stored
                // as "task"; a missing or unknown kind fails with DATA_NOT_VALID naming Kind.
                kind = (MeridianJson.ToText(MeridianJson.Get(values, "Kind")) ?? "").ToLowerInvariant();
                if (!ItemKinds.All.Contains(kind)) throw Fail(ErrorCodes.Get().MeridianApp().DATA_NOT_VALID, "Kind");
                values["Kind"] = kind;
            }

            // Title is required on create and validated on update only when the client sends it,
            // so a position-only update does not need to resend the title.
            if (values.ContainsKey("Title") || existing is null)
            {
                var title = MeridianJson.ToText(MeridianJson.Get(values, "Title"));
                if (title is null) throw Fail(ErrorCodes.Get().MeridianApp().REQUIRED_FIELD_MISSING, "Title");
                values["Title"] = title;
            }
            if (values.ContainsKey("Tags")) values["Tags"] = NormalizeTags(MeridianJson.ToText(values["Tags"]));
            // Priority is forced into the range 0 to 3: a sent 7 is stored as 3 and -1 as 0.
            if (values.ContainsKey("Priority")) values["Priority"] = Math.Clamp(MeridianJson.ToInt(values["Priority"]), 0, 3);

            // Kind rules run before the trigger is normalized because they may remove a trigger
            // (tasks, to-dos, notes) or add the default time trigger for a new reminder, which
            // then goes through NormalizeTrigger like any sent trigger.
            ApplyKindRules(kind, values, existing);
            if (values.ContainsKey("Trigger")) values["Trigger"] = await NormalizeTrigger(values["Trigger"], userId);
            if (values.ContainsKey("Todos")) values["Todos"] = NormalizeTodos(values["Todos"]);

            var now = DateTime.UtcNow;
            // Every save refreshes LastActivityAt; the briefing's cooling list and the assistant's
            // recent-items ordering are based on this value.
            values["LastActivityAt"] = now;

            Dictionary<string, object?>? link = null;
            Guid id;
            if (existing is null)
            {
                // A new task starts with a one-entry timeline and zero seconds, the values
                // SetTaskState later adds to.
                if (kind == "task")
                {
                    values["Timeline"] = MeridianJson.Serialize(new[] { TimelineEntry(now, "created") });
                    values["TimeSpentSeconds"] = 0;
                }
                if (request.SpawnedFrom is not null && request.SpawnedFrom != Guid.Empty)
                    await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", request.SpawnedFrom.Value, userId);
                id = await Insert("OBROVIK_APP_MERIDIAN_ITEMS", values, userId);
                // When the new item was created from another card, the source must belong to the
                // user, and a "spawned" link from source to new item is inserted and read back so
                // the client gets both rows in one response.
                if (request.SpawnedFrom is not null && request.SpawnedFrom != Guid.Empty)
                {
                    var linkId = await Insert("OBROVIK_APP_MERIDIAN_LINKS", new Dictionary<string, object?>
                    {
                        ["SourceItem"] = request.SpawnedFrom.Value,
                        ["TargetItem"] = id,
                        ["Kind"] = "spawned",
                    }, userId);
                    link = await FindOwned("OBROVIK_APP_MERIDIAN_LINKS", linkId, userId);
                }
            }
            else
            {
                id = RowId(existing);
                await Update("OBROVIK_APP_MERIDIAN_ITEMS", id, values);
            }

            // The saved row is read back instead of echoing the request, so the response holds the
            // stored, normalized values including the id and defaults.
            var item = await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", id, userId);
            return SuccessCodes.Get().MeridianApp().ITEM_SAVED.GetAPIResult(new Dictionary<string, object?> { ["Item"] = item, ["Link"] = link });
        });
    }

    /// Each kind changes which fields are meaningful.
    private static void ApplyKindRules(string kind, Dictionary<string, object?> values, Dictionary<string, object?>? existing)
    {
        // Only status and fields the kind's own flow controls are stripped here: tasks take Status
        // and Completed only from SetTaskState, reminders accept pending, fired or dismissed, and
        // every other kind, including note, loses all scheduling and checkbox fields.
        switch (kind)
        {
            case "task":
                values.Remove("Status");
                values.Remove("Completed");
                values.Remove("Trigger");
                // A new task always starts idle and not completed; an update never changes these
                // here.
                if (existing is null) { values["Status"] = "idle"; values["Completed"] = false; }
                break;
            case "reminder":
                values.Remove("Todos");
                // The reminder status is validated after lowercasing, so "Fired" is accepted,
                // while any text other than the three states fails with DATA_NOT_VALID naming
                // Status.
                var reminderStatus = MeridianJson.ToText(MeridianJson.Get(values, "Status"))?.ToLowerInvariant();
                if (reminderStatus is not (null or "pending" or "fired" or "dismissed"))
                    throw Fail(ErrorCodes.Get().MeridianApp().DATA_NOT_VALID, "Status");
                // changedDue is true only on an update that sends a DueAt whose date differs from
                // the stored one.
                var changedDue = existing is not null && values.ContainsKey("DueAt")
                    ? MeridianJson.ToDate(values["DueAt"]) != MeridianJson.ToDate(MeridianJson.Get(existing, "DueAt"))
                    : false;
                if (reminderStatus is null) values.Remove("Status");
                else values["Status"] = reminderStatus;
                // A new reminder defaults to pending, and moving an existing reminder's due date
                // without sending a status puts it back to pending so it can fire again at the new
                // time.
                if (existing is null || (changedDue && reminderStatus is null)) values["Status"] = reminderStatus ?? "pending";
                if (existing is null && !values.ContainsKey("Trigger")) values["Trigger"] = MeridianJson.Serialize(new Dictionary<string, object?> { ["Type"] = "time" });
                break;
            case "todo":
                values.Remove("Trigger");
                values.Remove("Status");
                break;
            default:
                values.Remove("Trigger");
                values.Remove("Status");
                values.Remove("Todos");
                values.Remove("Completed");
                values.Remove("DueAt");
                break;
        }
    }

    /// Tags are lowercased and comma-separated.
    private static string? NormalizeTags(string? tags)
    {
        // Example: " #Work, work ,Home,," splits into "#Work", "work" and "Home", loses the
        // leading #, is lowercased and de-duplicated, and becomes "work,home". Input with no
        // usable tag, such as "#, ,", yields null.
        if (string.IsNullOrWhiteSpace(tags)) return null;
        var parsed = tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => t.TrimStart('#').Trim().ToLowerInvariant()).Where(t => t.Length > 0).Distinct().ToList();
        return parsed.Count == 0 ? null : string.Join(",", parsed);
    }

    /// Todos are small embedded checkboxes. A task's todos are subtasks; a to-do item's todos are its whole contents.
    private static string? NormalizeTodos(object? stored)
    {
        if (MeridianJson.ParseStored(stored) is not List<object?> raw) return null;
        var todos = new List<Dictionary<string, object?>>();
        foreach (var entry in raw.OfType<Dictionary<string, object?>>())
        {
            var text = MeridianJson.ToText(MeridianJson.Get(entry, "Text"));
            if (text is null) continue;
            todos.Add(new Dictionary<string, object?>
            {
                ["Id"] = MeridianJson.ToText(MeridianJson.Get(entry, "Id")) ?? Guid.NewGuid().ToString("N")[..12],
                ["Text"] = text.Length > 500 ? text[..500] : text,
                ["Done"] = MeridianJson.ToBool(MeridianJson.Get(entry, "Done")),
                ["Priority"] = Math.Clamp(MeridianJson.ToInt(MeridianJson.Get(entry, "Priority")), 0, 3),
            });
        }
        return MeridianJson.Serialize(todos);
    }

    /// Normalized to one shape regardless of what the editor sent.
    private async Task<string> NormalizeTrigger(object? stored, Guid userId)
    {
        // A missing or unreadable trigger becomes a time trigger. Only the type and the field that
        // type needs are kept, so extra properties sent by the editor are discarded.
        var parsed = MeridianJson.ParseStored(stored) as Dictionary<string, object?> ?? new Dictionary<string, object?>();
        var type = (MeridianJson.ToText(MeridianJson.Get(parsed, "Type")) ?? "time").ToLowerInvariant();
        if (!TriggerTypes.Contains(type)) throw Fail(ErrorCodes.Get().MeridianApp().DATA_NOT_VALID, "Trigger");

        var result = new Dictionary<string, object?> { ["Type"] = type };
        switch (type)
        {
            case "tag-open":
                // Only the first tag survives: a sent Tag of "#Urgent,home" is normalized to
                // "urgent,home" and stored as "urgent".
                var tag = NormalizeTags(MeridianJson.ToText(MeridianJson.Get(parsed, "Tag")))?.Split(',')[0];
                result["Tag"] = tag ?? throw Fail(ErrorCodes.Get().MeridianApp().REQUIRED_FIELD_MISSING, "Tag");
                break;
            case "task-resume":
                var target = MeridianJson.ToGuid(MeridianJson.Get(parsed, "ItemId"))
                    ?? throw Fail(ErrorCodes.Get().MeridianApp().REQUIRED_FIELD_MISSING, "ItemId");
                // A task-resume trigger must point at one of the user's own items whose kind is
                // task; FindOwned fails first if the id is unknown or belongs to someone else.
                if (Text(await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", target, userId), "Kind") != "task")
                    throw Fail(ErrorCodes.Get().MeridianApp().DATA_NOT_VALID, "ItemId");
                result["ItemId"] = target;
                break;
        }
        return MeridianJson.Serialize(result);
    }

    public Task<APIResult> DeleteItem(object obj)
    {
        // Links that touch the item in either direction are deleted before the item itself, and
        // their ids are returned with the item id so the client can remove both from the canvas.
        return Run(nameof(DeleteItem), async () =>
        {
            var userId = await RequireUser();
            var request = MeridianJson.Read<ItemIdModel>(obj) ?? new ItemIdModel();
            var item = await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", request.Id, userId);
            var id = RowId(item);

            var links = await Query("OBROVIK_APP_MERIDIAN_LINKS", userId);
            var linkIds = links.Where(l => MeridianJson.ToGuid(MeridianJson.Get(l, "SourceItem")) == id
                || MeridianJson.ToGuid(MeridianJson.Get(l, "TargetItem")) == id).Select(RowId).ToList();

            await Delete("OBROVIK_APP_MERIDIAN_LINKS", linkIds);
            await Delete("OBROVIK_APP_MERIDIAN_ITEMS", [id]);

            return SuccessCodes.Get().MeridianApp().ITEM_DELETED.GetAPIResult(new Dictionary<string, object?> { ["Id"] = id, ["LinkIds"] = linkIds });
        });
    }

    /// Saves the canvas positions of several cards in one call.
    public Task<APIResult> MoveItems(object obj)
    {
        // Duplicate ids in one request keep only their last position: [A at (1,1), B, A at (5,5)]
        // moves A to (5,5) and B, making two updates and returning 2.
        return Run(nameof(MoveItems), async () =>
        {
            var userId = await RequireUser();
            var request = MeridianJson.Read<MoveItemsModel>(obj) ?? new MoveItemsModel();

            var positions = (request.Positions ?? [])
                .Where(p => p.Id != Guid.Empty)
                .GroupBy(p => p.Id)
                .Select(g => g.Last())
                .ToList();
            if (positions.Count == 0) return SuccessCodes.Get().MeridianApp().ITEMS_MOVED.GetAPIResult(0);

            HashSet<Guid> owned;
            // With a single card, FindOwned fails the whole call when the card is not the user's;
            // with several cards, the user's item ids are loaded once and positions for other ids
            // are skipped without error and left out of the count.
            if (positions.Count == 1)
            {
                await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", positions[0].Id, userId);
                owned = [positions[0].Id];
            }
            else
            {
                var items = await Query("OBROVIK_APP_MERIDIAN_ITEMS", userId);
                owned = items.Select(RowId).ToHashSet();
            }

            var moved = 0;
            foreach (var position in positions.Where(p => owned.Contains(p.Id)))
            {
                await Update("OBROVIK_APP_MERIDIAN_ITEMS", position.Id, new Dictionary<string, object?>
                {
                    ["CanvasX"] = position.X,
                    ["CanvasY"] = position.Y,
                });
                moved++;
            }

            return SuccessCodes.Get().MeridianApp().ITEMS_MOVED.GetAPIResult(moved);
        });
    }

    #endregion

    #region Tasks

    public Task<APIResult> SetTaskState(object obj)
    {
        // Moves a task through idle, running, paused, stopped and done, banking elapsed time
        // whenever it leaves running. Any action not allowed from the current state fails with
        // INVALID_TASK_TRANSITION carrying "state:action", such as "idle:pause".
        return Run(nameof(SetTaskState), async () =>
        {
            var userId = await RequireUser();
            var request = MeridianJson.Read<SetTaskStateModel>(obj) ?? new SetTaskStateModel();
            var item = await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", request.Id, userId);
            if (Text(item, "Kind") != "task")
                throw Fail(ErrorCodes.Get().MeridianApp().DATA_NOT_VALID, "Kind");

            var action = (request.Action ?? "").Trim().ToLowerInvariant();
            var current = Text(item, "Status") ?? "idle";
            var now = DateTime.UtcNow;
            var spent = MeridianJson.ToInt(MeridianJson.Get(item, "TimeSpentSeconds"));
            var runningSince = MeridianJson.ToDate(MeridianJson.Get(item, "RunningSince"));
            // Time is added only while the stored status is running; a paused task's time was
            // banked at pause. Example: 120 seconds stored, running since 10:00, paused at 10:05,
            // stores 420. A RunningSince later than now adds 0.
            int SinceRunning() => current == "running" && runningSince is not null ? (int)Math.Max(0, (now - runningSince.Value).TotalSeconds) : 0;
            MeridianResultException InvalidTransition() => Fail(ErrorCodes.Get().MeridianApp().INVALID_TASK_TRANSITION, $"{current}:{action}");

            var values = new Dictionary<string, object?>();
            switch (action)
            {
                case "start":
                    if (current is not ("idle" or "stopped")) throw InvalidTransition();
                    values["Status"] = "running";
                    values["RunningSince"] = now;
                    break;
                case "resume":
                    if (current != "paused") throw InvalidTransition();
                    values["Status"] = "running";
                    values["RunningSince"] = now;
                    break;
                case "pause":
                    if (current != "running") throw InvalidTransition();
                    values["Status"] = "paused";
                    values["TimeSpentSeconds"] = spent + SinceRunning();
                    values["RunningSince"] = null;
                    break;
                case "stop":
                    if (current is not ("running" or "paused")) throw InvalidTransition();
                    values["Status"] = "stopped";
                    values["TimeSpentSeconds"] = spent + SinceRunning();
                    values["RunningSince"] = null;
                    break;
                case "done":
                    // Done is allowed from any state other than done, including idle, and always
                    // banks time still running.
                    if (current == "done") throw InvalidTransition();
                    values["Status"] = "done";
                    values["Completed"] = true;
                    values["TimeSpentSeconds"] = spent + SinceRunning();
                    values["RunningSince"] = null;
                    break;
                case "reopen":
                    if (current != "done") throw InvalidTransition();
                    // Reopening returns to stopped when time was recorded and to idle otherwise,
                    // so a later start is still a legal transition.
                    values["Status"] = spent > 0 ? "stopped" : "idle";
                    values["Completed"] = false;
                    break;
                default:
                    throw InvalidTransition();
            }

            // The timeline records the action name, not the resulting state, with an ISO 8601 UTC
            // timestamp, and is trimmed to the newest MaxTimelineEntries entries.
            var timeline = MeridianJson.ParseStored(MeridianJson.Get(item, "Timeline")) as List<object?> ?? [];
            timeline.Add(TimelineEntry(now, action));
            values["Timeline"] = MeridianJson.Serialize(timeline.Skip(Math.Max(0, timeline.Count - MaxTimelineEntries)));
            values["LastActivityAt"] = now;

            var id = RowId(item);
            await Update("OBROVIK_APP_MERIDIAN_ITEMS", id, values);
            // The task is read back so the response carries the stored status, time and timeline.
            var updated = await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", id, userId);
            return SuccessCodes.Get().MeridianApp().TASK_STATE_CHANGED.GetAPIResult(updated);
        });
    }

    /// <summary>
    /// Timeline entries use round-trip "o" formatting so they parse back to the same UTC instant.
    /// </summary>
    private static Dictionary<string, object?> TimelineEntry(DateTime at, string state) => new()
    {
        ["At"] = at.ToString("o"),
        ["State"] = state,
    };

    #endregion

    #region Links

    public Task<APIResult> SaveLink(object obj)
    {
        // A link needs two different items, both owned by the user, and a kind from LinkKinds.All,
        // defaulting to "related".
        return Run(nameof(SaveLink), async () =>
        {
            var userId = await RequireUser();
            var request = MeridianJson.Read<SaveLinkModel>(obj) ?? new SaveLinkModel();

            if (request.SourceItem == request.TargetItem)
            {
                throw Fail(ErrorCodes.Get().MeridianApp().DATA_NOT_VALID, "TargetItem");
            }

            await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", request.SourceItem, userId);
            await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", request.TargetItem, userId);

            var kind = (request.Kind ?? "related").Trim().ToLowerInvariant();
            if (!LinkKinds.All.Contains(kind)) throw Fail(ErrorCodes.Get().MeridianApp().DATA_NOT_VALID, "Kind");

            // An existing link between the same two items counts as a duplicate whichever
            // direction it was stored in; it is returned unchanged, so a different kind in the
            // request does not alter it.
            var existing = (await Query("OBROVIK_APP_MERIDIAN_LINKS", userId)).FirstOrDefault(l =>
                (MeridianJson.ToGuid(MeridianJson.Get(l, "SourceItem")) == request.SourceItem
                    && MeridianJson.ToGuid(MeridianJson.Get(l, "TargetItem")) == request.TargetItem)
                || (MeridianJson.ToGuid(MeridianJson.Get(l, "SourceItem")) == request.TargetItem
                    && MeridianJson.ToGuid(MeridianJson.Get(l, "TargetItem")) == request.SourceItem));
            if (existing is not null) return SuccessCodes.Get().MeridianApp().LINK_SAVED.GetAPIResult(existing);

            var id = await Insert("OBROVIK_APP_MERIDIAN_LINKS", new Dictionary<string, object?>
            {
                ["SourceItem"] = request.SourceItem,
                ["TargetItem"] = request.TargetItem,
                ["Kind"] = kind,
            }, userId);

            return SuccessCodes.Get().MeridianApp().LINK_SAVED.GetAPIResult(await FindOwned("OBROVIK_APP_MERIDIAN_LINKS", id, userId));
        });
    }

    public Task<APIResult> DeleteLink(object obj)
    {
        // The link must belong to the user; its id is returned so the client can drop it from the
        // canvas.
        return Run(nameof(DeleteLink), async () =>
        {
            var userId = await RequireUser();
            var request = MeridianJson.Read<ItemIdModel>(obj) ?? new ItemIdModel();
            var link = await FindOwned("OBROVIK_APP_MERIDIAN_LINKS", request.Id, userId);
            await Delete("OBROVIK_APP_MERIDIAN_LINKS", [RowId(link)]);
            return SuccessCodes.Get().MeridianApp().LINK_DELETED.GetAPIResult(RowId(link));
        });
    }

    #endregion

    #region Assistant

    public Task<APIResult> AnalyzeNote(object obj)
    {
        // Works only on notes. Checkboxes already written in the body are reported without any
        // model call, so the response always carries OpenTodos even when the assistant fails.
        return Run(nameof(AnalyzeNote), async () =>
        {
            var userId = await RequireUser();
            var request = MeridianJson.Read<AiItemModel>(obj) ?? new AiItemModel();
            var note = await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", request.Id, userId);
            if (Text(note, "Kind") != "note") throw Fail(ErrorCodes.Get().MeridianApp().DATA_NOT_VALID, "Kind");

            var noteId = RowId(note);
            var body = Text(note, "Body") ?? "";
            var openTodos = InlineTodos.Parse(body).Where(t => !t.Done).ToList();
            // The prompt lists at most the 60 most recently active other items; rows with no
            // LastActivityAt sort last. Only ids from this list can come back as Related.
            var others = (await Query("OBROVIK_APP_MERIDIAN_ITEMS", userId))
                .Where(i => RowId(i) != noteId)
                .OrderByDescending(i => MeridianJson.ToDate(MeridianJson.Get(i, "LastActivityAt")) ?? DateTime.MinValue)
                .Take(AiLimits.CandidateItems)
                .ToList();
            var byId = others.ToDictionary(RowId);

            var result = new Dictionary<string, object?>
            {
                ["OpenTodos"] = openTodos.Select(t => new Dictionary<string, object?> { ["Line"] = t.Line, ["Text"] = t.Text }).ToList(),
                ["ActionItems"] = new List<string>(),
                ["SuggestedTasks"] = new List<object>(),
                ["SuggestedReminders"] = new List<object>(),
                ["Related"] = new List<object>(),
                ["AiUsed"] = false,
            };

            // The client's offset turns server UTC into the user's local time, so the model can
            // resolve phrases like "tomorrow at 9" in the user's zone.
            var localNow = DateTime.UtcNow.AddMinutes(request.TimeZoneOffsetMinutes);
            var prompt = new StringBuilder();
            prompt.AppendLine($"Now: {localNow:dddd yyyy-MM-dd HH:mm} (local time, UTC{FormatOffset(request.TimeZoneOffsetMinutes)}).");
            prompt.AppendLine($"Note title: {Text(note, "Title")}");
            prompt.AppendLine($"Note tags: {Text(note, "Tags") ?? "(none)"}");
            prompt.AppendLine("Note text:");
            prompt.AppendLine("\"\"\"");
            // The note body is cut to 6000 characters before it goes into the prompt.
            prompt.AppendLine(body.Length > AiLimits.NoteChars ? body[..AiLimits.NoteChars] : body);
            prompt.AppendLine("\"\"\"");
            prompt.AppendLine();
            prompt.AppendLine("Already written as checkboxes (do not repeat these as ActionItems):");
            prompt.AppendLine(openTodos.Count == 0 ? "(none)" : string.Join("\n", openTodos.Select(t => "- " + t.Text)));
            prompt.AppendLine();
            prompt.AppendLine("The user's other items (id | kind | title | tags):");
            prompt.AppendLine(others.Count == 0 ? "(none)" : string.Join("\n", others.Select(i => $"{RowId(i)} | {Text(i, "Kind")} | {Text(i, "Title")} | {Text(i, "Tags") ?? ""}")));

            var (ok, content, message) = await AskLlm("You are the assistant inside Meridian, a personal second-brain app. You read one note and surface what it implies. Reply with a single JSON object and nothing else, in exactly this shape: {\"ActionItems\":[\"...\"],\"SuggestedTasks\":[{\"Title\":\"...\",\"Reason\":\"...\"}],\"SuggestedReminders\":[{\"Title\":\"...\",\"DueAt\":\"yyyy-MM-ddTHH:mm or null\",\"Reason\":\"...\"}],\"RelatedItemIds\":[\"...\"]}. ActionItems: small unresolved commitments stated in the text that are not already checkboxes, each under 12 words, at most 5. SuggestedTasks: larger pieces of work worth tracking with a timer, at most 3. SuggestedReminders: things tied to a date, a time or a follow-up, at most 3; DueAt is local time, resolved from the text against Now, or null when no time is implied. RelatedItemIds: ids copied exactly from the list of other items that are clearly about the same subject, at most 5. Titles are short and imperative. Reasons are one short sentence quoting or pointing at the note. Use empty arrays when nothing fits; never invent content the note does not support.", prompt.ToString());
            // A failed or unreadable model reply still returns NOTE_ANALYZED, with empty
            // suggestion lists, AiUsed false and AiMessage explaining why; this differs from the
            // other assistant operations, which return an error.
            if (!ok)
            {
                result["AiMessage"] = message;
                return SuccessCodes.Get().MeridianApp().NOTE_ANALYZED.GetAPIResult(result);
            }

            var parsed = MeridianJson.ExtractObject(content);
            if (parsed is null)
            {
                result["AiMessage"] = ErrorCodes.Get().MeridianApp().AI_UNREADABLE.Message;
                return SuccessCodes.Get().MeridianApp().NOTE_ANALYZED.GetAPIResult(result);
            }
            var json = parsed.Value;

            var existingTodos = openTodos.Select(t => t.Text.ToLowerInvariant()).ToHashSet();
            // Action items equal to an open checkbox, compared case-insensitively, are discarded
            // along with blanks and duplicates, and at most 5 remain.
            result["ActionItems"] = MeridianJson.Array(json, "ActionItems")
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!.Trim())
                .Where(s => s.Length > 0 && !existingTodos.Contains(s.ToLowerInvariant()))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(5)
                .ToList();
            // Take(3) is applied after entries without a Title are dropped, so malformed entries
            // do not use up the three slots; titles are cut to 200 characters.
            result["SuggestedTasks"] = MeridianJson.Array(json, "SuggestedTasks")
                .Where(e => e.ValueKind == JsonValueKind.Object && MeridianJson.Prop(e, "Title") is { Length: > 0 })
                .Take(3)
                .Select(e => new Dictionary<string, object?>
                {
                    ["Title"] = Clip(MeridianJson.Prop(e, "Title")!, 200),
                    ["Reason"] = MeridianJson.Prop(e, "Reason"),
                })
                .ToList();
            result["SuggestedReminders"] = MeridianJson.Array(json, "SuggestedReminders")
                .Where(e => e.ValueKind == JsonValueKind.Object && MeridianJson.Prop(e, "Title") is { Length: > 0 })
                .Take(3)
                .Select(e => new Dictionary<string, object?>
                {
                    ["Title"] = Clip(MeridianJson.Prop(e, "Title")!, 200),
                    ["DueAt"] = LocalToUtc(MeridianJson.Prop(e, "DueAt"), request.TimeZoneOffsetMinutes),
                    ["Reason"] = MeridianJson.Prop(e, "Reason"),
                })
                .ToList();
            // Related ids must parse as GUIDs and match one of the listed items; each survivor is
            // returned as a compact item reference rather than the raw id.
            result["Related"] = MeridianJson.Array(json, "RelatedItemIds")
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => MeridianJson.ToGuid(e.GetString()))
                .Where(id => id.HasValue && byId.ContainsKey(id.Value))
                .Select(id => id!.Value)
                .Distinct()
                .Take(5)
                .Select(id => ItemRef(byId[id]))
                .ToList();
            result["AiUsed"] = true;

            return SuccessCodes.Get().MeridianApp().NOTE_ANALYZED.GetAPIResult(result);
        });
    }

    public Task<APIResult> SuggestNextSteps(object obj)
    {
        // Works only on tasks. The prompt combines the task's status, time spent, subtasks and up
        // to five linked items, and the answer is a list of three to five new steps.
        return Run(nameof(SuggestNextSteps), async () =>
        {
            var userId = await RequireUser();
            var request = MeridianJson.Read<AiItemModel>(obj) ?? new AiItemModel();
            var task = await FindOwned("OBROVIK_APP_MERIDIAN_ITEMS", request.Id, userId);
            if (Text(task, "Kind") != "task") throw Fail(ErrorCodes.Get().MeridianApp().DATA_NOT_VALID, "Kind");

            var taskId = RowId(task);
            var items = await Query("OBROVIK_APP_MERIDIAN_ITEMS", userId);
            var byId = items.ToDictionary(RowId);
            // Links are followed in both directions, and ends that point at no existing item are
            // dropped.
            var linked = (await Query("OBROVIK_APP_MERIDIAN_LINKS", userId))
                .Select(l => (Source: MeridianJson.ToGuid(MeridianJson.Get(l, "SourceItem")), Target: MeridianJson.ToGuid(MeridianJson.Get(l, "TargetItem"))))
                .Where(p => p.Source == taskId || p.Target == taskId)
                .Select(p => p.Source == taskId ? p.Target : p.Source)
                .Where(id => id.HasValue && byId.ContainsKey(id.Value))
                .Select(id => byId[id!.Value])
                .ToList();

            var subtasks = TodoTexts(task, true, out var doneSubtasks);
            var timeline = MeridianJson.Get(task, "Timeline") as List<object?> ?? [];

            var prompt = new StringBuilder();
            prompt.AppendLine($"Task: {Text(task, "Title")}");
            prompt.AppendLine($"Status: {Text(task, "Status") ?? "idle"}; time spent: {FormatDuration(MeridianJson.ToInt(MeridianJson.Get(task, "TimeSpentSeconds")))}; activity entries: {timeline.Count}");
            var description = Text(task, "Body");
            if (description is not null)
            {
                prompt.AppendLine("Description:");
                prompt.AppendLine(Clip(description, 2000));
            }
            prompt.AppendLine("Open subtasks: " + (subtasks.Count == 0 ? "(none)" : string.Join("; ", subtasks)));
            prompt.AppendLine("Finished subtasks: " + (doneSubtasks.Count == 0 ? "(none)" : string.Join("; ", doneSubtasks)));
            foreach (var item in linked.Take(5))
            {
                prompt.AppendLine($"Linked {Text(item, "Kind")}: {Text(item, "Title")}");
                var body = Text(item, "Body");
                if (body is not null) prompt.AppendLine(Clip(body, 1200));
            }

            var (ok, content, message) = await AskLlm("You help someone keep momentum on a task in their personal productivity app. Suggest the 3 to 5 most useful next concrete steps. Each step is imperative, specific to this task, under 12 words, and does not repeat an existing subtask. Reply with a single JSON object and nothing else: {\"Steps\":[\"...\"]}.", prompt.ToString());
            // Unlike AnalyzeNote, a failed model call here is an error result, AI_UNAVAILABLE with
            // the reason.
            if (!ok) throw Fail(ErrorCodes.Get().MeridianApp().AI_UNAVAILABLE, message ?? "");

            // Suggested steps that repeat an open or finished subtask, compared
            // case-insensitively, are dropped; if nothing remains, including when the reply is not
            // JSON, the call fails with AI_UNREADABLE.
            var known = subtasks.Concat(doneSubtasks).Select(s => s.ToLowerInvariant()).ToHashSet();
            var parsed = MeridianJson.ExtractObject(content);
            var steps = parsed is { } json
                ? MeridianJson.Array(json, "Steps")
                    .Where(e => e.ValueKind == JsonValueKind.String)
                    .Select(e => Clip(e.GetString()!.Trim(), 200))
                    .Where(s => s.Length > 0 && !known.Contains(s.ToLowerInvariant()))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(5)
                    .ToList()
                : [];
            if (steps.Count == 0) throw Fail(ErrorCodes.Get().MeridianApp().AI_UNREADABLE);

            return SuccessCodes.Get().MeridianApp().NEXT_STEPS_SUGGESTED.GetAPIResult(new Dictionary<string, object?> { ["Steps"] = steps });
        });
    }

    public Task<APIResult> AskWorkspace(object obj)
    {
        // The counts in the prompt are computed here and sent as an exact summary, so the model is
        // asked to quote numbers instead of counting the listed records itself.
        return Run(nameof(AskWorkspace), async () =>
        {
            var userId = await RequireUser();
            var request = MeridianJson.Read<AskWorkspaceModel>(obj) ?? new AskWorkspaceModel();
            var question = (request.Question ?? "").Trim();
            if (question.Length == 0) throw Fail(ErrorCodes.Get().MeridianApp().REQUIRED_FIELD_MISSING, "Question");
            question = Clip(question, 1000);

            // The offset is limited to ±840 minutes, that is ±14 hours. Month bounds are local
            // midnights shifted back to UTC: with offset +60, the local month start at 00:00 is
            // 23:00 UTC on the previous day.
            var offset = Math.Clamp(request.TimeZoneOffsetMinutes, -840, 840);
            var now = DateTime.UtcNow;
            var localNow = now.AddMinutes(offset);
            var monthStartUtc = new DateTime(localNow.Year, localNow.Month, 1).AddMinutes(-offset);
            var nextMonthUtc = new DateTime(localNow.Year, localNow.Month, 1).AddMonths(1).AddMinutes(-offset);

            var items = await Query("OBROVIK_APP_MERIDIAN_ITEMS", userId);
            var tasks = items.Where(i => Text(i, "Kind") == "task").ToList();
            // Pending means tasks for which IsOpen holds, i.e. status not done; notes, reminders
            // and to-do lists are counted only in the total.
            var pending = tasks.Where(IsOpen).ToList();
            var dueThisMonth = pending.Where(i => Due(i) is { } due && due >= monthStartUtc && due < nextMonthUtc).ToList();
            var overdue = pending.Count(i => Due(i) is { } due && due < now);

            var context = new StringBuilder();
            context.AppendLine($"Current local date and time: {localNow:dddd yyyy-MM-dd HH:mm} (UTC{FormatOffset(offset)}).");
            context.AppendLine($"Exact summary: {items.Count} total cards; {tasks.Count} tasks; {pending.Count} pending tasks; {tasks.Count - pending.Count} completed tasks; {overdue} overdue tasks; {dueThisMonth.Count} pending tasks due this calendar month.");
            context.AppendLine("Workspace records follow. Dates shown are local. An omitted due date means none.");
            // At most 120 records are listed: open items first, then earliest due date, with
            // undated items after dated ones, then higher priority first. The omitted count is
            // announced so the model can mention that its view is partial.
            foreach (var item in items.OrderBy(i => IsOpen(i) ? 0 : 1).ThenBy(i => Due(i) ?? DateTime.MaxValue).ThenByDescending(Priority).Take(120))
            {
                var kind = Text(item, "Kind") ?? "item";
                var title = Clip(Text(item, "Title") ?? "Untitled", 200);
                var status = Text(item, "Status") ?? (MeridianJson.ToBool(MeridianJson.Get(item, "Completed")) ? "done" : "open");
                var due = Due(item);
                var openTodos = TodoTexts(item, true, out var doneTodos);
                context.Append($"- {kind} | {title} | status={status} | priority={Priority(item)}");
                if (due.HasValue) context.Append($" | due={due.Value.AddMinutes(offset):yyyy-MM-dd HH:mm}");
                if (openTodos.Count > 0 || doneTodos.Count > 0) context.Append($" | todos={openTodos.Count} open/{doneTodos.Count} done");
                var tags = Text(item, "Tags");
                if (tags is not null) context.Append($" | tags={Clip(tags, 200)}");
                context.AppendLine();
                var body = Text(item, "Body");
                // Line breaks in bodies are replaced with spaces so each record's details stay on
                // one prompt line, and details are cut to 500 characters.
                if (body is not null && body.Trim().Length > 0) context.AppendLine($"  details: {Clip(body.Replace('\r', ' ').Replace('\n', ' '), 500)}");
            }
            if (items.Count > 120) context.AppendLine($"({items.Count - 120} older records omitted; say so if they could affect the answer.)");

            // Only user and assistant turns with text are kept, and only the last six, each cut to
            // 1000 characters.
            var history = (request.History ?? [])
                .Where(m => (m.Role == "user" || m.Role == "assistant") && !string.IsNullOrWhiteSpace(m.Text))
                .TakeLast(6)
                .ToList();
            if (history.Count > 0)
            {
                context.AppendLine("Recent conversation:");
                foreach (var message in history) context.AppendLine($"{message.Role}: {Clip(message.Text!.Trim(), 1000)}");
            }
            context.AppendLine($"User question: {question}");

            var (ok, answer, error) = await AskLlm("You are Meridian's workspace assistant. Answer questions using only the supplied workspace records and exact summary. Be concise, practical, and accurate. Interpret relative dates from the supplied local date. For counts, give the number first. For requested work lists, group or order by due date and priority and name the matching cards. A pending task is a task whose status is not done. Do not count notes, reminders, or to-do-list cards as tasks unless the user asks for all pending work. If the records do not contain enough information, say what is missing. Never invent cards, dates, completion states, or counts. Return plain text.", context.ToString());
            // An empty answer counts as failure, so the client never receives a blank reply with a
            // success code.
            if (!ok || string.IsNullOrWhiteSpace(answer)) throw Fail(ErrorCodes.Get().MeridianApp().AI_UNAVAILABLE, error ?? "");

            return SuccessCodes.Get().MeridianApp().WORKSPACE_ANSWERED.GetAPIResult(new Dictionary<string, object?> { ["Answer"] = Clip(answer.Trim(), 6000) });
        });
    }

    public Task<APIResult> GetBriefing(object obj)
    {
        // The lists of running, overdue, due-today, due-soon and cooling items are always
        // recomputed from live data; only the written narrative is cached, one row per user per
        // local day, keyed by "yyyy-MM-dd".
        return Run(nameof(GetBriefing), async () =>
        {
            var userId = await RequireUser();
            var request = MeridianJson.Read<GetBriefingModel>(obj) ?? new GetBriefingModel();
            var offset = Math.Clamp(request.TimeZoneOffsetMinutes, -840, 840);
            var now = DateTime.UtcNow;
            var localNow = now.AddMinutes(offset);
            // End of today is the next local midnight in UTC: with offset +120 at local 09:00, it
            // falls at 22:00 UTC the same day. Due soon covers the three days after that.
            var endOfTodayUtc = localNow.Date.AddDays(1).AddMinutes(-offset);
            var soonUtc = endOfTodayUtc.AddDays(3);
            var day = localNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            var items = await Query("OBROVIK_APP_MERIDIAN_ITEMS", userId);
            var open = items.Where(IsOpen).ToList();
            var running = open.Where(i => Text(i, "Status") == "running").ToList();
            var dated = open.Where(i => Due(i).HasValue).OrderBy(i => Due(i)).ToList();
            // Overdue items are ordered by priority, highest first, then by oldest due date, so
            // the first entry is the strongest focus candidate.
            var overdue = dated.Where(i => Due(i) < now).OrderByDescending(Priority).ThenBy(i => Due(i)).ToList();
            var dueToday = dated.Where(i => Due(i) >= now && Due(i) < endOfTodayUtc).ToList();
            var dueSoon = dated.Where(i => Due(i) >= endOfTodayUtc && Due(i) < soonUtc).ToList();
            // Cooling tasks are open, not running, and untouched for more than three days; a task
            // with no LastActivityAt counts as active now and is never listed. The five oldest are
            // kept.
            var cooling = open
                .Where(i => Text(i, "Kind") == "task" && Text(i, "Status") != "running")
                .Where(i => MeridianJson.ToDate(MeridianJson.Get(i, "LastActivityAt")).GetValueOrDefault(now) < now.AddDays(-3))
                .OrderBy(i => MeridianJson.ToDate(MeridianJson.Get(i, "LastActivityAt")))
                .Take(5)
                .ToList();

            // Open to-dos come from two places: unchecked inline checkboxes in note bodies, and
            // unchecked entries of to-do lists that are not completed.
            var todos = new List<Dictionary<string, object?>>();
            foreach (var item in items)
            {
                var kind = Text(item, "Kind");
                if (kind == "note")
                {
                    todos.AddRange(InlineTodos.Parse(Text(item, "Body")).Where(t => !t.Done)
                        .Select(t => new Dictionary<string, object?> { ["ItemId"] = RowId(item), ["Text"] = t.Text }));
                }
                else if (kind == "todo" && !MeridianJson.ToBool(MeridianJson.Get(item, "Completed")))
                {
                    todos.AddRange(TodoTexts(item, false, out _)
                        .Select(t => new Dictionary<string, object?> { ["ItemId"] = RowId(item), ["Text"] = t }));
                }
            }

            // Rule-based focus, used when the model gives none or an invalid one: the top overdue
            // item, else a running task, else the highest-priority item due today, else the most
            // recently active paused task, else the highest-priority open task.
            var ruleFocus = overdue.FirstOrDefault()
                ?? running.FirstOrDefault()
                ?? dueToday.OrderByDescending(Priority).FirstOrDefault()
                ?? open.Where(i => Text(i, "Status") == "paused").OrderByDescending(i => MeridianJson.ToDate(MeridianJson.Get(i, "LastActivityAt"))).FirstOrDefault()
                ?? open.Where(i => Text(i, "Kind") == "task").OrderByDescending(Priority).FirstOrDefault();

            var cachedRow = (await Query("OBROVIK_APP_MERIDIAN_BRIEFINGS", userId, [Eq("Day", day)])).FirstOrDefault();
            // The cached narrative is reused unless the client asks for a refresh; with no cache
            // row, or on refresh, a new one is generated.
            var narrative = !request.Refresh && cachedRow is not null ? MeridianJson.Get(cachedRow, "Content") as Dictionary<string, object?> : null;
            var source = "ai";
            string? aiMessage = null;

            if (narrative is null)
            {
                var facts = BriefingFacts(localNow, offset, running, overdue, dueToday, dueSoon, cooling, todos, ruleFocus);
                var (ok, content, message) = await AskLlm("You write the morning briefing in Meridian, a personal second-brain app. Write like a sharp, friendly chief of staff: conversational, warm, direct — never a bulleted list, no markdown. Summary is 2 to 4 sentences: lead with what matters most right now, name items by their title, mention what is overdue or due today, and what the user was in the middle of. If nothing is pending, say so briefly and encourage capturing ideas. Pick one focus item for right now from the ids given (prefer overdue, then running, then due today), or null. Reply with a single JSON object and nothing else: {\"Greeting\":\"...\",\"Summary\":\"...\",\"FocusItemId\":\"id or null\",\"FocusReason\":\"one short sentence\"}.", facts);
                var parsed = ok ? MeridianJson.ExtractObject(content) : null;
                var summary = parsed is { } json ? MeridianJson.Prop(json, "Summary") : null;

                // A reply is accepted only when it parses and has a non-empty Summary. The model's
                // focus id is kept only when it names an open item; otherwise the rule focus and
                // its reason are used.
                if (parsed is { } reply && summary is { Length: > 0 })
                {
                    var focusId = MeridianJson.ToGuid(MeridianJson.Prop(reply, "FocusItemId"));
                    var focusValid = focusId.HasValue && open.Any(i => RowId(i) == focusId.Value);
                    narrative = new Dictionary<string, object?>
                    {
                        ["Greeting"] = MeridianJson.Prop(reply, "Greeting") ?? Greeting(localNow),
                        ["Summary"] = summary,
                        ["FocusItemId"] = focusValid ? focusId : ruleFocus is null ? null : RowId(ruleFocus),
                        ["FocusReason"] = focusValid ? MeridianJson.Prop(reply, "FocusReason") : FocusReason(ruleFocus, now),
                        ["GeneratedAt"] = now.ToString("o"),
                    };

                    var row = new Dictionary<string, object?>
                    {
                        ["Day"] = day,
                        ["Source"] = source,
                        ["Content"] = MeridianJson.Serialize(narrative),
                    };
                    // The AI narrative is written back to the day's row, updating it on refresh,
                    // so later calls that day reuse it without a model call.
                    if (cachedRow is not null) await Update("OBROVIK_APP_MERIDIAN_BRIEFINGS", RowId(cachedRow), row);
                    else await Insert("OBROVIK_APP_MERIDIAN_BRIEFINGS", row, userId);
                }
                else
                {
                    // The rule-based narrative is never cached, so the next request for the same
                    // day tries the model again. AiMessage tells the client why the fallback was
                    // used.
                    source = "rules";
                    aiMessage = ok ? ErrorCodes.Get().MeridianApp().AI_UNREADABLE.Message : message;
                    narrative = new Dictionary<string, object?>
                    {
                        ["Greeting"] = Greeting(localNow),
                        ["Summary"] = RuleSummary(running, overdue, dueToday, dueSoon, todos, offset),
                        ["FocusItemId"] = ruleFocus is null ? null : RowId(ruleFocus),
                        ["FocusReason"] = FocusReason(ruleFocus, now),
                        ["GeneratedAt"] = now.ToString("o"),
                    };
                }
            }

            var focusItemId = MeridianJson.ToGuid(MeridianJson.Get(narrative, "FocusItemId"));
            // The focus is looked up among items open now, so a cached focus item that has since
            // been completed or dismissed yields no Focus.
            var focusItem = focusItemId.HasValue ? open.FirstOrDefault(i => RowId(i) == focusItemId.Value) : null;
            Dictionary<string, object?>? focus = null;
            if (focusItem is not null)
            {
                focus = ItemRef(focusItem);
                focus["Reason"] = MeridianJson.ToText(MeridianJson.Get(narrative, "FocusReason"));
            }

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
                ["AiMessage"] = aiMessage,
            });
        });
    }

    #endregion

    #region Assistant helpers

    /// <summary>
    /// Only tasks, to-do lists and reminders can be open; notes and any other kind never are, so
    /// they never appear in briefing lists or pending counts.
    /// </summary>
    private static bool IsOpen(Dictionary<string, object?> item) => Text(item, "Kind") switch
    {
        "task" => Text(item, "Status") != "done",
        "todo" => !MeridianJson.ToBool(MeridianJson.Get(item, "Completed")),
        "reminder" => Text(item, "Status") != "dismissed",
        _ => false,
    };

    private static DateTime? Due(Dictionary<string, object?> item) => MeridianJson.ToDate(MeridianJson.Get(item, "DueAt"));

    private static int Priority(Dictionary<string, object?> item) => MeridianJson.ToInt(MeridianJson.Get(item, "Priority"));

    /// <summary>
    /// Builds the plain-text facts for the briefing prompt. Each line carries the item's id in
    /// brackets so the model can return one as FocusItemId, and due times are shown in local time.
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
        string Line(Dictionary<string, object?> item)
        {
            var due = Due(item) is { } at ? $", due {at.AddMinutes(offset):ddd d MMM HH:mm}" : "";
            var priority = Priority(item) > 0 ? $", priority {Priority(item)}/3" : "";
            return $"- [{RowId(item)}] {Text(item, "Kind")} \"{Text(item, "Title")}\"{due}{priority}";
        }

        // Each section lists at most 8 items and writes "(none)" when empty, so the model sees
        // every heading even when it has nothing to report.
        string Section(string title, List<Dictionary<string, object?>> list) =>
            title + ":\n" + (list.Count == 0 ? "(none)" : string.Join("\n", list.Take(8).Select(Line))) + "\n";

        var facts = new StringBuilder();
        facts.AppendLine($"Local time now: {localNow:dddd d MMMM yyyy, HH:mm}.");
        facts.Append(Section("Running now", running));
        facts.Append(Section("Overdue", overdue));
        facts.Append(Section("Due later today", dueToday));
        facts.Append(Section("Due in the next 3 days", dueSoon));
        facts.Append(Section("Tasks with no activity for 3+ days", cooling));
        facts.AppendLine($"Open to-dos: {todos.Count}" + (todos.Count > 0 ? " — e.g. " + string.Join("; ", todos.Take(3).Select(t => MeridianJson.ToText(t["Text"]))) : ""));
        facts.AppendLine($"Rule-based focus candidate: {(suggestedFocus is null ? "none" : RowId(suggestedFocus).ToString())}");
        return facts.ToString();
    }

    /// <summary>
    /// Greeting by local hour: before 12 is morning, 12 to 16 is afternoon, 17 onward is evening.
    /// </summary>
    private static string Greeting(DateTime localNow) => localNow.Hour switch
    {
        < 12 => "Good morning",
        < 17 => "Good afternoon",
        _ => "Good evening",
    };

    /// <summary>
    /// Fallback summary built without the model: one sentence each for running, overdue, due today,
    /// due soon and open to-dos, in that order, or a single clear-slate sentence when all lists are
    /// empty.
    /// </summary>
    private static string RuleSummary(
        List<Dictionary<string, object?>> running,
        List<Dictionary<string, object?>> overdue,
        List<Dictionary<string, object?>> dueToday,
        List<Dictionary<string, object?>> dueSoon,
        List<Dictionary<string, object?>> todos,
        int offset)
    {
        var sentences = new List<string>();
        if (running.Count > 0)
        {
            sentences.Add(running.Count == 1
                ? "You're in the middle of \"" + Text(running[0], "Title") + "\"."
                : $"You have {running.Count} tasks running, including \"{Text(running[0], "Title")}\".");
        }
        if (overdue.Count > 0)
        {
            sentences.Add(overdue.Count == 1
                ? "\"" + Text(overdue[0], "Title") + "\" is overdue."
                : $"{overdue.Count} things are overdue, starting with \"{Text(overdue[0], "Title")}\".");
        }
        if (dueToday.Count > 0)
        {
            sentences.Add(dueToday.Count == 1
                ? "\"" + Text(dueToday[0], "Title") + "\" is due today."
                : $"{dueToday.Count} items are due today.");
        }
        if (dueSoon.Count > 0)
        {
            // dueSoon holds only items with a due date, sorted earliest first, so the first entry
            // has a value and is the next thing coming up; its local weekday is named.
            var localDue = Due(dueSoon[0])!.Value.AddMinutes(offset);
            sentences.Add($"Coming up: \"{Text(dueSoon[0], "Title")}\" on {localDue:dddd}" + (dueSoon.Count > 1 ? $" and {dueSoon.Count - 1} more." : "."));
        }
        if (todos.Count > 0)
        {
            sentences.Add(todos.Count == 1
                ? "One open to-do is waiting in your inbox."
                : $"{todos.Count} open to-dos are waiting in your inbox.");
        }
        return sentences.Count == 0
            ? "Your slate is clear. A good moment to capture what's on your mind."
            : string.Join(" ", sentences);
    }

    /// <summary>
    /// Overdue wins over status; for an item without a due date the comparison is false and the
    /// status decides. For any other status, a due date gives the deadline reason and no due date
    /// the priority reason.
    /// </summary>
    private static string? FocusReason(Dictionary<string, object?>? item, DateTime now)
    {
        if (item is null) return null;
        if (Due(item) < now) return "It's overdue — clearing it first takes the most pressure off.";
        return Text(item, "Status") switch
        {
            "running" => "You already have momentum on it.",
            "paused" => "You paused it recently; picking it back up is cheap now.",
            _ => Due(item).HasValue ? "It has a deadline coming up." : "It's your highest-priority open task.",
        };
    }

    private static Dictionary<string, object?> ItemRef(Dictionary<string, object?> item) => new()
    {
        ["Id"] = RowId(item),
        ["Kind"] = Text(item, "Kind"),
        ["Title"] = Text(item, "Title"),
        ["Status"] = Text(item, "Status"),
        ["DueAt"] = Due(item),
        ["Priority"] = Priority(item),
    };

    private static List<string> TodoTexts(Dictionary<string, object?> item, bool includeDone, out List<string> done)
    {
        var open = new List<string>();
        done = [];
        foreach (var todo in (MeridianJson.Get(item, "Todos") as List<object?> ?? []).OfType<Dictionary<string, object?>>())
        {
            var text = MeridianJson.ToText(MeridianJson.Get(todo, "Text"));
            if (text is null) continue;
            if (!MeridianJson.ToBool(MeridianJson.Get(todo, "Done"))) open.Add(text);
            else if (includeDone) done.Add(text);
        }
        return open;
    }

    /// <summary>
    /// Cuts by UTF-16 characters, not by words or bytes.
    /// </summary>
    private static string Clip(string text, int max) => text.Length <= max ? text : text[..max];

    /// <summary>
    /// Example: -330 minutes gives "-05:30" and 60 gives "+01:00".
    /// </summary>
    private static string FormatOffset(int minutes) =>
        (minutes < 0 ? "-" : "+") + TimeSpan.FromMinutes(Math.Abs(minutes)).ToString("hh\\:mm");

    /// <summary>
    /// Negative seconds count as zero. Example: 5430 seconds gives "1h 30m" and 90 seconds gives
    /// "1m".
    /// </summary>
    private static string FormatDuration(int seconds)
    {
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return span.TotalHours >= 1 ? $"{(int)span.TotalHours}h {span.Minutes}m" : $"{span.Minutes}m";
    }

    /// Values with an explicit zone are taken as given; bare local times are shifted by the client's offset.
    private static string? LocalToUtc(string? value, int offsetMinutes)
    {
        // The literal text "null" is treated as no date, since the model is asked to write null
        // when no time is implied.
        if (string.IsNullOrWhiteSpace(value) || value.Equals("null", StringComparison.OrdinalIgnoreCase)) return null;
        // The text counts as zoned only when it ends in Z, contains +, or has a hyphen after index
        // 9; hyphens at index 4 and 7 belong to the yyyy-MM-dd date. Bare text such as "T14:00"
        // with offset 120 becomes 12:00 UTC.
        if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var withOffset)
            && (value.EndsWith("Z", StringComparison.OrdinalIgnoreCase) || value.Contains('+') || value.LastIndexOf('-') > 9))
        {
            return withOffset.UtcDateTime.ToString("o");
        }
        if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
        {
            return DateTime.SpecifyKind(local.AddMinutes(-offsetMinutes), DateTimeKind.Utc).ToString("o");
        }
        return null;
    }

    /// <summary>
    /// Never throws: provider failures, empty content and exceptions are logged and returned as
    /// (false, null, message), leaving each caller to choose between an error result and a
    /// fallback.
    /// </summary>
    private async Task<(bool Ok, string? Content, string? Message)> AskLlm(string systemPrompt, string prompt)
    {
        try
        {
            var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().LLM().Chat,
                Data = new LLMChatRequestModel
                {
                    SystemPrompt = systemPrompt,
                    Messages = [new LLMChatMessageModel { Role = "user", Content = prompt }],
                    MaxTokens = AiLimits.MaxTokens,
                    Temperature = 0.3,
                },
            });
            if (!result.Success)
            {
                _logger.LogWarning("[Meridian] LLM call failed: {Message} {Info}", result.Message, result.AdditionalErrorInformation);
                return (false, null, ErrorCodes.Get().MeridianApp().AI_UNAVAILABLE.Message);
            }
            var content = ReadLlmContent(result.Data);
            return string.IsNullOrWhiteSpace(content)
                ? (false, null, ErrorCodes.Get().MeridianApp().AI_UNREADABLE.Message)
                : (true, content, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Meridian] LLM call threw");
            return (false, null, ErrorCodes.Get().MeridianApp().AI_UNAVAILABLE.Message);
        }
    }

    /// <summary>
    /// A plain string that does not start with "{" is the answer itself. Otherwise the data is read
    /// as JSON and searched for its text; a string holding no such text is the answer itself, and
    /// if that reading throws, the raw ToString() is returned.
    /// </summary>
    private static string? ReadLlmContent(object? data)
    {
        if (data is null) return null;
        if (data is string text && !text.TrimStart().StartsWith("{")) return text;
        try
        {
            if (data is string json)
            {
                using var document = JsonDocument.Parse(json);
                return ReadContentProperty(MeridianJson.ToElement(document)) ?? json;
            }
            return ReadContentProperty(MeridianJson.ToElement(data));
        }
        catch (Exception)
        {
            return data.ToString();
        }
    }

    /// <summary>
    /// Looks for Content, then Text, then recurses into a Data property matched case-insensitively.
    /// Example: {"Data":{"Content":"hi"}} yields "hi"; a non-object, non-string element yields
    /// null.
    /// </summary>
    private static string? ReadContentProperty(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.String) return element.GetString();
        if (element.ValueKind != JsonValueKind.Object) return null;
        foreach (var name in new[] { "Content", "Text" })
        {
            var value = MeridianJson.Prop(element, name);
            if (value is not null) return value;
        }
        foreach (var property in element.EnumerateObject())
        {
            if (!string.Equals(property.Name, "Data", StringComparison.OrdinalIgnoreCase)) continue;
            var nested = ReadContentProperty(property.Value);
            if (nested is not null) return nested;
        }
        return null;
    }

    #endregion

    #region Errors

    /// <summary>
    /// Carries a ready APIResult through the call stack so Run can return it exactly as built.
    /// </summary>
    private sealed class MeridianResultException(APIResult result) : Exception(result.Message)
    {
        public APIResult Result { get; } = result;
    }

    /// <summary>
    /// Builds the exception without throwing it, so callers write "throw Fail(...)", which also
    /// lets it be used in ?? and switch expressions.
    /// </summary>
    private static MeridianResultException Fail(ErrorCode code, string additional = "") =>
        new(code.GetAPIResult(additional));

    /// Every operation surfaces failures as an APIResult with a stable code instead of an exception.
    private async Task<APIResult> Run(string action, Func<Task<APIResult>> body)
    {
        // Exceptions built by Fail return their prepared result, host exceptions their own result,
        // and anything else is logged with the operation name and returned as a generic error.
        try
        {
            return await body();
        }
        catch (MeridianResultException ex)
        {
            return ex.Result;
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Meridian] {Action} failed", action);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(action + " failed: " + ex.Message);
        }
    }

    #endregion

    #region Data access

    /// Reads the signed-in user through the authentication provider; without a user every operation refuses.
    private async Task<Guid> RequireUser()
    {
        // A missing HTTP context falls back to an empty principal, so the provider is still asked
        // and the outcome is the same NOT_SIGNED_IN error. Exceptions, failure, non-Guid data and
        // an empty Guid are all treated alike.
        try
        {
            var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().GetUserId,
                Data = new GetUserIdModel { User = _contextAccessor?.HttpContext?.User ?? new System.Security.Claims.ClaimsPrincipal() },
            });
            if (result.Success && result.Data is Guid id && id != Guid.Empty) return id;
        }
        catch
        {
        }
        throw Fail(ErrorCodes.Get().MeridianApp().NOT_SIGNED_IN);
    }

    /// <summary>
    /// A failing provider result is thrown as-is, so Run hands the provider's own error code to the
    /// client.
    /// </summary>
    private async Task<APIResult> Db(string action, object data)
    {
        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest { Action = action, Data = data });
        if (!result.Success) throw new MeridianResultException(result);
        return result;
    }

    /// <summary>
    /// Equality condition that ignores case; Query scopes every read by CreatedBy and GetBriefing
    /// looks up the day row through it.
    /// </summary>
    private static DatabaseQuerySearchItem Eq(string name, object value) => new()
    {
        Name = name,
        Condition = AttributeCondition.Equal,
        Value = value,
        CaseSensitive = false,
    };

    /// <summary>
    /// Every query is limited to rows created by the user, and extra conditions are added on top,
    /// so no caller can read another user's rows through it. NO_DATA_FOUND is turned into an empty
    /// list.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> Query(string collection, Guid userId, List<DatabaseQuerySearchItem>? conditions = null)
    {
        var parameters = new List<DatabaseQuerySearchItem> { Eq("CreatedBy", userId) };
        parameters.AddRange(conditions ?? []);
        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel { Collection = collection, Parameters = parameters, SelectSettings = new SelectSettings() },
        });
        if (!result.Success)
        {
            if (result.ErrorCode == ErrorCodes.Get().Database().NO_DATA_FOUND.Code) return [];
            throw new MeridianResultException(result);
        }
        // Every collection, links and briefings included, is normalized with the item field map,
        // so columns holding JSON text come back as parsed lists or dictionaries.
        return MeridianJson.Rows(result.Data).Select(r => MeridianJson.Normalize(r, ItemFields.Json)).ToList();
    }

    /// <summary>
    /// Reads by id and checks the owner afterwards; an empty id, a missing row and another user's
    /// row all give the same ITEM_NOT_FOUND.
    /// </summary>
    private async Task<Dictionary<string, object?>> FindOwned(string collection, Guid id, Guid userId)
    {
        if (id == Guid.Empty) throw Fail(ErrorCodes.Get().MeridianApp().ITEM_NOT_FOUND);
        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecordById,
            Data = new GetRecordByIdModel { Collection = collection, Id = id },
        });
        var row = result.Success ? MeridianJson.Rows(result.Data).FirstOrDefault() : null;
        if (row is null) throw Fail(ErrorCodes.Get().MeridianApp().ITEM_NOT_FOUND);

        var normalized = MeridianJson.Normalize(row, ItemFields.Json);
        if (MeridianJson.ToGuid(MeridianJson.Get(normalized, "CreatedBy")) != userId) throw Fail(ErrorCodes.Get().MeridianApp().ITEM_NOT_FOUND);
        return normalized;
    }

    private async Task<Guid> Insert(string collection, Dictionary<string, object?> data, Guid userId)
    {
        // Null values are left out of the inserted row; the user id is passed to the provider with
        // the data.
        var result = await Db(Actions.Get().Provider().Database().InsertRecord, new InsertRecordModel { Collection = collection, Data = data.Where(pair => pair.Value is not null).ToDictionary(pair => pair.Key, pair => pair.Value), UserId = userId });
        var id = MeridianJson.InsertedId(result.Data);
        // A success without a readable new id is still a failure, reported as SAVE_FAILED naming
        // the collection.
        if (id is null) throw Fail(ErrorCodes.Get().MeridianApp().SAVE_FAILED, collection);
        return id.Value;
    }

    private async Task Update(string collection, Guid id, Dictionary<string, object?> data)
    {
        // An empty change set skips the provider call. Null values are passed through, unlike
        // Insert, which is how SetTaskState writes RunningSince = null.
        if (data.Count == 0) return;
        await Db(Actions.Get().Provider().Database().UpdateRecordById, new UpdateRecordByIdModel
        {
            Collection = collection,
            Id = id,
            Data = data.ToDictionary(pair => pair.Key, pair => pair.Value),
        });
    }

    private async Task Delete(string collection, IEnumerable<Guid> ids)
    {
        // Empty and repeated ids are removed first, and nothing is sent when none remain, so an
        // item with no links costs no link delete call.
        var unique = ids.Where(id => id != Guid.Empty).Distinct().ToList();
        if (unique.Count == 0) return;
        await Db(Actions.Get().Provider().Database().DeleteRecordsByIds, new DeleteRecordsByIdsModel { Collection = collection, Ids = unique });
    }

    /// <summary>
    /// A row without a readable Id gives Guid.Empty, which FindOwned and Delete both refuse to use.
    /// </summary>
    private static Guid RowId(IDictionary<string, object?> row) => MeridianJson.ToGuid(MeridianJson.Get(row, "Id")) ?? Guid.Empty;
    private static string? Text(IDictionary<string, object?> row, string column) => MeridianJson.ToText(MeridianJson.Get(row, column));

    #endregion
}
