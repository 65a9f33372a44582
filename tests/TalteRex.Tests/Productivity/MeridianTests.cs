/*
 * Checks the Meridian workspace app on the shared host: saving items with their fields normalized,
 * moving them on the canvas, the task timer's transitions, links between items, and a rules-built
 * briefing when no model answers. Run and Save are public and static and take the action runner as
 * a delegate, so another fixture can pass its own host's RunAsRoot and reuse them. Run asserts
 * success and unwraps Data, so the tests that expect a failure call the host directly to read the
 * error code.
 */
using System.Text.Json;

namespace TalteRex.Tests.Productivity;

/// <summary>The Meridian workspace: items, the task timer, links, and the briefing without a usable model.</summary>
[Collection(HostCollection.Name)]
public class MeridianTests(HostFixture host)
{
    /// <summary>
    /// Prefix joined to every action name; it is public so other test classes build the same names.
    /// </summary>
    public const string App = "OBROVIK_APP_MERIDIAN_";

    /// <summary>
    /// Fails the test with the whole result as the message when Success is false, then returns only
    /// Data.
    /// </summary>
    public static async Task<JsonElement> Run(Func<string, object, Task<JsonElement>> run, string action, object data)
    {
        var result = await run(App + action, data);
        Assert.True(result.GetProperty("Success").GetBoolean(), result.ToString());
        return result.GetProperty("Data");
    }

    /// <summary>
    /// Wraps the item fields in a Data object for SAVE_ITEM and returns the saved item's id.
    /// </summary>
    public static async Task<string> Save(Func<string, object, Task<JsonElement>> run, object data) =>
        (await Run(run, "SAVE_ITEM", new { Data = data })).GetProperty("Item").GetProperty("Id").GetString();

    /// <summary>
    /// Adapts this fixture's host to the delegate shape Run and Save expect; it passes the name on
    /// as given, because Run has already added the prefix.
    /// </summary>
    private Task<JsonElement> Root(string action, object data) => host.RunAsRoot(action, data);

    [Fact]
    public async Task Items_are_saved_normalized_and_moved()
    {
        // Kind is lowercased, priority 7 comes back as 3, and the tags "#Work, work ,Home" come
        // back as "work,home": trimmed, without #, lowercased and deduplicated. A new task starts
        // idle.
        var saved = (await Run(Root, "SAVE_ITEM", new { Data = new { Kind = "Task", Title = "Report", Priority = 7, Tags = "#Work, work ,Home" } })).GetProperty("Item");
        Assert.Equal("task", saved.GetProperty("Kind").GetString());
        Assert.Equal(3, saved.GetProperty("Priority").GetInt32());
        Assert.Equal("work,home", saved.GetProperty("Tags").GetString());
        Assert.Equal("idle", saved.GetProperty("Status").GetString());
        string task = saved.GetProperty("Id").GetString();
        string note = await Save(Root, new { Kind = "note", Title = "Ideas" });
        // An unknown kind is refused with DATA_NOT_VALID.
        Assert.Equal("DATA_NOT_VALID", (await host.RunAsRoot(App + "SAVE_ITEM", new { Data = new { Kind = "poem", Title = "x" } })).GetProperty("ErrorCode").GetString());
        // A card spawned from an item that does not exist is refused before anything is stored.
        Assert.Equal("ITEM_NOT_FOUND", (await host.RunAsRoot(App + "SAVE_ITEM", new { Data = new { Kind = "note", Title = "Orphan" }, SpawnedFrom = Guid.NewGuid() })).GetProperty("ErrorCode").GetString());

        // Three positions name two items and the answer counts 2; the task appears twice, and the
        // canvas shows 10,20, so the later entry for an id wins.
        var moved = await Run(Root, "MOVE_ITEMS", new { Positions = new object[] { new { Id = task, X = 5, Y = 6 }, new { Id = note, X = 1, Y = 2 }, new { Id = task, X = 10, Y = 20 } } });
        Assert.Equal(2, moved.GetInt32());
        var items = (await Run(Root, "GET_WORKSPACE", new { })).GetProperty("Items").EnumerateArray();
        var placed = items.Single(i => i.GetProperty("Id").GetString() == task);
        Assert.Equal(10, placed.GetProperty("CanvasX").GetInt32());
        Assert.Equal(20, placed.GetProperty("CanvasY").GetInt32());
        // The refused orphan card never reached the workspace.
        Assert.DoesNotContain(items, i => i.GetProperty("Title").GetString() == "Orphan");
    }

    [Fact]
    public async Task A_task_timer_banks_time_and_refuses_a_wrong_transition()
    {
        string task = await Save(Root, new { Kind = "task", Title = "Timed" });
        // Actions are accepted in any letter case: start here and Pause below, and both are
        // recorded lowercased.
        Assert.Equal("running", (await Run(Root, "SET_TASK_STATE", new { Id = task, Action = "start" })).GetProperty("Status").GetString());
        // Waiting just over a second lets at least one whole second be banked when the task
        // pauses.
        await Task.Delay(1100);
        var paused = await Run(Root, "SET_TASK_STATE", new { Id = task, Action = "Pause" });
        Assert.Equal("paused", paused.GetProperty("Status").GetString());
        Assert.True(paused.GetProperty("TimeSpentSeconds").GetInt32() >= 1);
        // The timeline opens with a created entry, followed by one entry per accepted transition.
        Assert.Equal(["created", "start", "pause"], paused.GetProperty("Timeline").EnumerateArray().Select(e => e.GetProperty("State").GetString()));

        var again = await host.RunAsRoot(App + "SET_TASK_STATE", new { Id = task, Action = "pause" });
        Assert.Equal("INVALID_TASK_TRANSITION", again.GetProperty("ErrorCode").GetString());
        // Pausing a paused task is refused, and the extra information gives the current status and
        // the requested action as status:action.
        Assert.Equal("paused:pause", again.GetProperty("AdditionalErrorInformation").GetString());
    }

    [Fact]
    public async Task Two_items_are_linked_once_and_the_link_goes_with_a_deleted_item()
    {
        string a = await Save(Root, new { Kind = "task", Title = "Source" });
        string b = await Save(Root, new { Kind = "note", Title = "Target" });
        string link = (await Run(Root, "SAVE_LINK", new { SourceItem = a, TargetItem = b })).GetProperty("Id").GetString();
        // The reversed pair is saved with another kind and returns the same link id, so two items
        // share one link whichever direction is saved.
        Assert.Equal(link, (await Run(Root, "SAVE_LINK", new { SourceItem = b, TargetItem = a, Kind = "spawned" })).GetProperty("Id").GetString());
        // An item cannot be linked to itself.
        Assert.Equal("DATA_NOT_VALID", (await host.RunAsRoot(App + "SAVE_LINK", new { SourceItem = a, TargetItem = a })).GetProperty("ErrorCode").GetString());

        var deleted = await Run(Root, "DELETE_ITEM", new { Id = a });
        // Deleting an item reports the ids of the links removed with it, and the workspace no
        // longer lists that link.
        Assert.Contains(link, deleted.GetProperty("LinkIds").EnumerateArray().Select(l => l.GetString()));
        var links = (await Run(Root, "GET_WORKSPACE", new { })).GetProperty("Links").EnumerateArray();
        Assert.DoesNotContain(links, l => l.GetProperty("Id").GetString() == link);
    }

    [Fact]
    public async Task Without_a_usable_model_the_briefing_falls_back_to_the_rules()
    {
        // A reminder due in the past, so it counts as overdue.
        string overdue = await Save(Root, new { Kind = "reminder", Title = "Pay rent", DueAt = "2020-01-01T09:00:00Z" });
        // Refresh asks for a newly built briefing; on this host it comes from rules, lists the
        // overdue item and mentions overdue in its summary.
        var briefing = await Run(Root, "GET_BRIEFING", new { Refresh = true });
        Assert.Equal("rules", briefing.GetProperty("Source").GetString());
        Assert.Contains(overdue, briefing.GetProperty("Overdue").EnumerateArray().Select(i => i.GetProperty("Id").GetString()));
        Assert.Contains("overdue", briefing.GetProperty("Summary").GetString());
    }
}
