/*
 * Channel lists: a table with a column schema (from a preset or the client's own) whose items are
 * cell values keyed by column. Members of the channel read and edit them.
 */
using System.Text.RegularExpressions;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Nexus.Constants;
using TalteRex.App.Nexus.Models;
using TalteRex.App.Nexus.Services;

namespace TalteRex.App.Nexus;

public partial class NexusApp
{
    private const string Lists = NexusAppCollections.Lists;
    private const string ListItems = NexusAppCollections.ListItems;

    /// <summary>The column schemas a new list may start from.</summary>
    private static readonly Dictionary<string, List<ListColumnDto>> ListTemplates = new()
    {
        ["decision_log"] =
        [
            new() { Key = "decision", Name = "Decision" },
            new() { Key = "owner", Name = "Owner", Type = "person" },
            new() { Key = "date", Name = "Date", Type = "date" },
            new() { Key = "status", Name = "Status", Type = "select", Options = ["Proposed", "Decided", "Reverted"] },
        ],
        ["interview_pipeline"] =
        [
            new() { Key = "candidate", Name = "Candidate" },
            new() { Key = "role", Name = "Role" },
            new() { Key = "stage", Name = "Stage", Type = "select", Options = ["Screen", "Interview", "Offer", "Hired", "Declined"] },
            new() { Key = "interviewer", Name = "Interviewer", Type = "person" },
        ],
        ["location_checkin"] =
        [
            new() { Key = "person", Name = "Person", Type = "person" },
            new() { Key = "location", Name = "Location" },
            new() { Key = "date", Name = "Date", Type = "date" },
        ],
    };

    /// <summary>
    /// These columns serve a new list that gives neither columns nor a template. Their check column
    /// is the one ToListDto counts for DoneCount.
    /// </summary>
    private static List<ListColumnDto> DefaultColumns() =>
    [
        new() { Key = "title", Name = "Title" },
        new() { Key = "done", Name = "Done", Type = "check" },
    ];

    /// <summary>Columns need unique keys of letters, digits and "_", a name, and a known type.</summary>
    private static List<ListColumnDto> ValidColumns(List<ListColumnDto> columns)
    {
        // Allows 1 to 20 columns. Keys are 1 to 40 lowercase letters, digits or underscores and
        // must be unique, names are non-blank and at most 60 characters, and types come from the
        // five listed. For example, a key of "Due Date" fails, as do two columns both keyed
        // "date".
        bool valid = columns.Count is > 0 and <= 20
            && columns.All(c => Regex.IsMatch(c.Key ?? "", "^[a-z0-9_]{1,40}$") && !string.IsNullOrWhiteSpace(c.Name) && c.Name.Length <= 60
                && c.Type is "text" or "check" or "date" or "person" or "select")
            && columns.Select(c => c.Key).Distinct().Count() == columns.Count;
        if (!valid) throw Fail(Errors.INVALID_LIST);
        return columns;
    }

    private async Task<ListDto> ToListDto(NexusRecord row)
    {
        // The schema is stored as JSON on the list row. Every item of the list is loaded to
        // compute the counts.
        List<ListColumnDto> columns = Parse<List<ListColumnDto>>(row.GetString("Columns")) ?? new();
        List<NexusRecord> items = await _store.Find(ListItems, [NexusStore.Where("List", row.Id)]);
        // Only the first check column marks an item done, and only a cell holding exactly "true"
        // counts. A list without a check column reports DoneCount 0.
        string? doneKey = columns.FirstOrDefault(c => c.Type == "check")?.Key;
        return new ListDto
        {
            Id = row.Id,
            ChannelId = row.GetGuid("Channel") ?? Guid.Empty,
            Title = row.GetString("Title") ?? "",
            CreatedBy = row.GetGuid("CreatedBy"),
            CreatedOn = row.GetDate("CreatedOn"),
            Columns = columns,
            ItemCount = items.Count,
            DoneCount = doneKey is null ? 0 : items.Count(i => (Parse<Dictionary<string, string>>(i.GetString("Values")) ?? new()).GetValueOrDefault(doneKey) == "true"),
        };
    }

    /// <summary>The list and its channel, for a member of the channel.</summary>
    private async Task<(NexusRecord List, NexusRecord Channel)> MemberList(Guid listId, Guid userId, bool write)
    {
        // A write requires an unarchived channel and membership, while a read requires only the
        // read access RequireReadAccess decides.
        NexusRecord list = await _store.GetById(Lists, listId) ?? throw Fail(Errors.LIST_NOT_FOUND);
        NexusRecord channel = await GetChannelOrThrow(list.GetGuid("Channel") ?? Guid.Empty);
        if (write)
        {
            RequireNotArchived(channel);
            await RequireMembership(channel.Id, userId);
        }
        else await RequireReadAccess(channel, userId);
        return (list, channel);
    }

    public Task<APIResult> GetChannelLists(object obj) => Execute(async () =>
    {
        ChannelIdModel input = Input<ChannelIdModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        await RequireReadAccess(channel, userId);
        List<ListDto> lists = new();
        // Lists come in creation order, and each one costs a further query for its items.
        foreach (NexusRecord row in await _store.Find(Lists, [NexusStore.Where("Channel", channel.Id)], "CreatedOn", null, Unpaged)) lists.Add(await ToListDto(row));
        return Success.LISTS_LOADED.GetAPIResult(lists);
    });

    public Task<APIResult> CreateList(object obj) => Execute(async () =>
    {
        ListInputModel input = Input<ListInputModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord channel = await GetChannelOrThrow(input.ChannelId);
        RequireNotArchived(channel);
        await RequireMembership(channel.Id, userId);
        string title = (input.Title ?? "").Trim();
        // Blank titles are refused, and the upper bound reuses the canvas title limit.
        if (title.Length == 0 || title.Length > NexusAppConstants.MaxCanvasTitleLength) throw Fail(Errors.INVALID_LIST);
        // Non-empty client columns come first, then a named template, then the defaults. An empty
        // column list counts as none given, and an unknown template name fails instead of falling
        // back.
        List<ListColumnDto> columns = input.Columns is { Count: > 0 } ? ValidColumns(input.Columns)
            : input.Template is not null ? ListTemplates.GetValueOrDefault(input.Template) ?? throw Fail(Errors.INVALID_LIST)
            : DefaultColumns();
        // The count is taken before the insert, so a channel holds at most MaxLists lists.
        if (await _store.Count(Lists, [NexusStore.Where("Channel", channel.Id)]) >= MaxLists) throw Fail(Errors.TOO_MANY_LISTS);
        Guid id = await _store.Insert(Lists, new() { ["Channel"] = channel.Id, ["Title"] = title, ["Columns"] = Json(columns) }, userId);
        return Success.LIST_SAVED.GetAPIResult(await ToListDto(await _store.GetById(Lists, id) ?? throw Fail(Errors.LIST_NOT_FOUND)));
    });

    public Task<APIResult> UpdateList(object obj) => Execute(async () =>
    {
        ListInputModel input = Input<ListInputModel>(obj);
        Guid userId = await GetCurrentUserId();
        (NexusRecord list, _) = await MemberList(input.Id, userId, true);
        Dictionary<string, object?> changes = new();
        if (input.Title is not null)
        {
            string title = input.Title.Trim();
            if (title.Length == 0 || title.Length > NexusAppConstants.MaxCanvasTitleLength) throw Fail(Errors.INVALID_LIST);
            changes["Title"] = title;
        }
        // Columns are replaced as a whole. Items are not touched, so their cells under removed
        // keys stay in Values.
        if (input.Columns is not null) changes["Columns"] = Json(ValidColumns(input.Columns));
        if (changes.Count > 0) await _store.Update(Lists, list.Id, changes);
        return Success.LIST_SAVED.GetAPIResult(await ToListDto(await _store.GetById(Lists, list.Id) ?? list));
    });

    public Task<APIResult> DeleteList(object obj) => Execute(async () =>
    {
        ListInputModel input = Input<ListInputModel>(obj);
        Guid userId = await GetCurrentUserId();
        (NexusRecord list, NexusRecord channel) = await MemberList(input.Id, userId, true);
        // On top of membership, deleting needs the list's creator or a channel owner.
        if (list.GetGuid("CreatedBy") != userId && !await IsChannelOwner(channel, userId)) throw Fail(Errors.NOT_CHANNEL_OWNER);
        // Items are deleted one by one before the list row itself.
        foreach (NexusRecord item in await _store.Find(ListItems, [NexusStore.Where("List", list.Id)])) await _store.Delete(ListItems, item.Id);
        await _store.Delete(Lists, list.Id);
        return Success.LIST_DELETED.GetAPIResult(new { list.Id });
    });

    public Task<APIResult> GetListItems(object obj) => Execute(async () =>
    {
        ListInputModel input = Input<ListInputModel>(obj);
        Guid userId = await GetCurrentUserId();
        (NexusRecord list, _) = await MemberList(input.Id, userId, false);
        // Items come in Position order.
        List<NexusRecord> rows = await _store.Find(ListItems, [NexusStore.Where("List", list.Id)], "Position", null, Unpaged);
        return Success.LISTS_LOADED.GetAPIResult(new { List = await ToListDto(list), Items = rows.Select(ToListItemDto).ToList() });
    });

    private static ListItemDto ToListItemDto(NexusRecord row) => new()
    {
        Id = row.Id,
        ListId = row.GetGuid("List") ?? Guid.Empty,
        Values = Parse<Dictionary<string, string>>(row.GetString("Values")) ?? new(),
        Position = IntOf(row, "Position"),
        CreatedBy = row.GetGuid("CreatedBy"),
        CreatedOn = row.GetDate("CreatedOn"),
    };

    /// <summary>
    /// Creates an item (at Position, or last) or replaces an item's cells. Only the list's
    /// columns are kept, and a cell holds at most MaxCardDataValueLength characters.
    /// </summary>
    public Task<APIResult> SaveListItem(object obj) => Execute(async () =>
    {
        ListItemInputModel input = Input<ListItemInputModel>(obj);
        Guid userId = await GetCurrentUserId();
        // A non-empty Id means edit, and an unknown id fails. A missing or empty Id means create.
        NexusRecord? existing = input.Id is Guid itemId && itemId != Guid.Empty
            ? await _store.GetById(ListItems, itemId) ?? throw Fail(Errors.LIST_NOT_FOUND) : null;
        (NexusRecord list, NexusRecord channel) = await MemberList(existing?.GetGuid("List") ?? input.ListId, userId, true);
        HashSet<string> keys = (Parse<List<ListColumnDto>>(list.GetString("Columns")) ?? new()).Select(c => c.Key).ToHashSet();
        // Cells whose keys are not in the schema are dropped, and values are trimmed, with null
        // becoming empty. With columns title and done, {title:" Buy ", x:"1"} gives {title:"Buy"}.
        Dictionary<string, string> values = (input.Values ?? new()).Where(v => keys.Contains(v.Key))
            .ToDictionary(v => v.Key, v => (v.Value ?? "").Trim());
        // The length limit applies after trimming.
        if (values.Values.Any(v => v.Length > NexusAppConstants.MaxCardDataValueLength)) throw Fail(Errors.INVALID_LIST);

        Guid id;
        if (existing is null)
        {
            List<NexusRecord> items = await _store.Find(ListItems, [NexusStore.Where("List", list.Id)], "Position", null, Unpaged);
            if (items.Count >= MaxListItems) throw Fail(Errors.TOO_MANY_LIST_ITEMS);
            // Position is clamped into 0 to the item count. For 3 items, Position 10 appends at 3
            // and -2 inserts at 0, and no Position appends.
            int position = Math.Clamp(input.Position ?? items.Count, 0, items.Count);
            // Items at or after the new position move down one place.
            for (int i = position; i < items.Count; i++)
                await _store.Update(ListItems, items[i].Id, new() { ["Position"] = i + 1 });
            // The item is inserted only after the later items have been shifted, so positions stay
            // distinct.
            id = await _store.Insert(ListItems, new() { ["List"] = list.Id, ["Values"] = Json(values), ["Position"] = position }, userId);
        }
        else
        {
            id = existing.Id;
            // An edit replaces the whole Values map, so a cell left out of the input is cleared.
            await _store.Update(ListItems, id, new() { ["Values"] = Json(values) });
        }
        ListItemDto item = ToListItemDto(await _store.GetById(ListItems, id) ?? throw Fail(Errors.LIST_NOT_FOUND));
        // Channel subscribers get the saved item and its list id in a ChannelUpdated event.
        await PublishToChannel(channel.Id, NexusEvents.ChannelUpdated, new { ListId = list.Id, Item = item });
        return Success.LIST_SAVED.GetAPIResult(item);
    });

    public Task<APIResult> DeleteListItem(object obj) => Execute(async () =>
    {
        ListItemInputModel input = Input<ListItemInputModel>(obj);
        Guid userId = await GetCurrentUserId();
        NexusRecord item = await _store.GetById(ListItems, input.Id ?? Guid.Empty) ?? throw Fail(Errors.LIST_NOT_FOUND);
        (NexusRecord list, _) = await MemberList(item.GetGuid("List") ?? Guid.Empty, userId, true);
        await _store.Delete(ListItems, item.Id);
        List<NexusRecord> rest = await _store.Find(ListItems, [NexusStore.Where("List", list.Id)], "Position", null, Unpaged);
        // The remaining items are renumbered 0, 1, 2 and so on in Position order, writing only
        // rows whose Position changes. Positions 0, 2, 3 left after a delete become 0, 1, 2.
        for (int i = 0; i < rest.Count; i++)
            if (IntOf(rest[i], "Position") != i) await _store.Update(ListItems, rest[i].Id, new() { ["Position"] = i });
        return Success.LIST_DELETED.GetAPIResult(new { item.Id });
    });
}
