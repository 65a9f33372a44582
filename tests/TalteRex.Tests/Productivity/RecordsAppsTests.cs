/*
 * Runs the tasks and notes apps through the same insert, update, delete and list sequence as root
 * and checks that each kept record still belongs to the signed-in user. It then shares an inserted
 * item to Nexus. RunJobs builds the action names from app and kind, so each app supplies only its
 * field sets and the name of its id parameter. The sharing theory accepts either outcome for
 * whether Nexus is installed and checks the error text each case gives.
 */
using System.Text.Json;

namespace TalteRex.Tests.Productivity;

/// <summary>The tasks and notes apps: the signed-in user's own records, and sharing one to Nexus.</summary>
[Collection(HostCollection.Name)]
public class RecordsAppsTests(HostFixture host)
{
    /// <summary>
    /// Fails the test with the whole result as the message unless Success is true.
    /// </summary>
    private static void Ok(JsonElement result) => Assert.True(result.GetProperty("Success").GetBoolean(), result.ToString());

    /// <summary>
    /// Collects the elements of Data's array into a list, so a test can search it more than once.
    /// </summary>
    private async Task<List<JsonElement>> List(string action) =>
        [.. (await host.RunAsRoot(action, new { })).GetProperty("Data").EnumerateArray()];

    /// <summary>Inserts two, updates the first (a non-writable field ignored), deletes the second.</summary>
    private async Task<(string Kept, string Deleted)> RunJobs(string app, string kind, string idName, object first, object second, object change)
    {
        // Each insert answers with the new record's id as a plain string in Data.
        var insert1 = await host.RunAsRoot($"{app}_INSERT_{kind}", new { Data = first });
        var insert2 = await host.RunAsRoot($"{app}_INSERT_{kind}", new { Data = second });
        Ok(insert1);
        Ok(insert2);
        string kept = insert1.GetProperty("Data").GetString(), deleted = insert2.GetProperty("Data").GetString();

        // A dictionary lets the id parameter take the app's own name, TaskId or NoteId, which a
        // fixed anonymous object could not vary.
        Ok(await host.RunAsRoot($"{app}_UPDATE_{kind}", new Dictionary<string, object> { [idName] = kept, ["Data"] = change }));
        Ok(await host.RunAsRoot($"{app}_DELETE_{kind}", new Dictionary<string, object> { [idName] = deleted }));
        return (kept, deleted);
    }

    [Fact]
    public async Task Tasks_are_created_listed_updated_and_deleted()
    {
        // The change also sends a random CreatedBy, which the listing later shows was not applied.
        var (kept, deleted) = await RunJobs("OBROVIK_APP_TASKS", "TASK", "TaskId",
            new { Title = "Write", Priority = 2 }, new { Title = "Read" },
            new { Completed = true, SubTasks = new[] { new { Text = "a" } }, CreatedBy = Guid.NewGuid() });

        var tasks = await List("OBROVIK_APP_TASKS_GET_TASKS");
        Assert.DoesNotContain(tasks, t => t.GetProperty("Id").GetString() == deleted);
        var task = tasks.Single(t => t.GetProperty("Id").GetString() == kept);
        Assert.True(task.GetProperty("Completed").GetBoolean());
        // Priority 2 from the insert survives an update that did not send it.
        Assert.Equal(2, task.GetProperty("Priority").GetInt32());
        // The owner stays the root user despite the random CreatedBy sent in the update.
        Assert.Equal(host.RootUserId, task.GetProperty("CreatedBy").GetString());
    }

    [Fact]
    public async Task Notes_are_created_listed_updated_and_deleted()
    {
        var (kept, deleted) = await RunJobs("OBROVIK_APP_NOTES", "NOTE", "NoteId",
            new { Title = "Plan", Content = "first" }, new { Title = "Draft" },
            new { Content = "second", NewDescription = "more", CreatedBy = Guid.NewGuid() });

        var notes = await List("OBROVIK_APP_NOTES_GET_USER_NOTES");
        Assert.DoesNotContain(notes, n => n.GetProperty("Id").GetString() == deleted);
        var note = notes.Single(n => n.GetProperty("Id").GetString() == kept);
        Assert.Equal("second", note.GetProperty("Content").GetString());
        // A field sent only in the update is stored alongside the changed content.
        Assert.Equal("more", note.GetProperty("NewDescription").GetString());
        Assert.Equal(host.RootUserId, note.GetProperty("CreatedBy").GetString());
    }

    [Theory]
    [InlineData("OBROVIK_APP_TASKS", "TASK")]
    [InlineData("OBROVIK_APP_NOTES", "NOTE")]
    public async Task Sharing_to_Nexus_goes_as_far_as_Nexus_answers(string app, string kind)
    {
        var insert = await host.RunAsRoot($"{app}_INSERT_{kind}", new { Data = new { Title = "Shared" } });
        Ok(insert);
        var share = new { ItemId = insert.GetProperty("Data").GetString(), ChannelId = Guid.NewGuid(), Title = "Shared" };

        // CheckOnly asks only whether sharing is available; Available decides which of the cases
        // below applies.
        var targets = await host.RunAsRoot(app + "_GET_NEXUS_SHARE_TARGETS", new { CheckOnly = true });
        Ok(targets);
        var result = await host.RunAsRoot(app + "_SHARE_TO_NEXUS", share);
        // Without Nexus, the share is answered with that text and nothing further is checked.
        if (!targets.GetProperty("Data").GetProperty("Available").GetBoolean())
        {
            Assert.Equal("Nexus is not installed", result.GetProperty("AdditionalErrorInformation").GetString());
            return;
        }
        // With Nexus present, an item the caller does not own never reaches it.
        var foreign = await host.RunAsRoot(app + "_SHARE_TO_NEXUS", share with { ItemId = Guid.NewGuid().ToString() });
        Assert.Equal("Item not found", foreign.GetProperty("AdditionalErrorInformation").GetString());
        // The owned item's share gets past the ownership check whatever Nexus answers next;
        // ToString is used instead of GetString so the check holds for any JSON kind.
        Assert.NotEqual("Item not found", result.GetProperty("AdditionalErrorInformation").ToString());
    }
}
