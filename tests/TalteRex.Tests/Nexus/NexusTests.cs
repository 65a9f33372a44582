using System.Net.Http.Json;
using System.Text.Json;
using Npgsql;

namespace TalteRex.Tests.Nexus;

/// <summary>
/// The Nexus team chat as root runs it on the shared host: channels and messages, direct messages
/// and unread counts, status, canvases, polls, lists, saved items, webhooks and workflows,
/// exports and the audit log, and the share action that Tasks and Notes call.
/// </summary>
[Collection(HostCollection.Name)]
public class NexusTests(HostFixture host)
{
    private Task<JsonElement> Run(string action, object data = null) => host.RunAsRoot("OBROVIK_APP_NEXUS_" + action, data ?? new { });

    private static string Code(JsonElement result) => result.GetProperty("ErrorCode").GetString();

    private static JsonElement Data(JsonElement result)
    {
        Assert.True(result.GetProperty("Success").GetBoolean(), result.ToString());
        return result.GetProperty("Data");
    }

    private static string Id(JsonElement result) => Data(result).GetProperty("Id").GetString();

    private async Task<string> NewChannel(string prefix, object extra = null)
    {
        string name = prefix + "-" + Guid.NewGuid().ToString("N")[..8];
        var created = extra is null ? await Run("CREATE_CHANNEL", new { Name = name }) : await Run("CREATE_CHANNEL", extra);
        return Id(created);
    }

    /// <summary>A second person in root's organization (signed up, then taken in by root).</summary>
    private async Task<string> NewPerson()
    {
        string name = "nx" + Guid.NewGuid().ToString("N")[..8];
        var signup = await host.RunAction("OBROVIK_PROVIDER_AUTHENTICATION_SIGNUP",
            new { Username = name, Email = name + "@example.com", Password = "Member#Pass123", Fullname = "Person " + name });
        string userId = Id(signup);
        string organization = Id(await host.RunAsRoot("OBROVIK_PROVIDER_AUTHENTICATION_GET_ACTIVE_ORGANIZATION"));
        Data(await host.RunAsRoot("OBROVIK_PROVIDER_AUTHENTICATION_IMPORT_ORGANIZATION_MEMBER",
            new { OrganizationId = organization, UserId = userId, Role = "Member" }));
        return userId;
    }

    [Fact]
    public async Task A_channel_carries_posts_edits_reactions_pins_and_threads()
    {
        string channel = await NewChannel("dev", new { Name = "Dev Talk " + Guid.NewGuid().ToString("N")[..6], Topic = "builds" });
        string message = Id(await Run("SEND_MESSAGE", new { ChannelId = channel, Body = "first draft", ClientId = "c-1" }));
        // The same ClientId answers the stored message instead of posting twice.
        Assert.Equal(message, Id(await Run("SEND_MESSAGE", new { ChannelId = channel, Body = "first draft", ClientId = "c-1" })));

        Data(await Run("EDIT_MESSAGE", new { MessageId = message, Body = "final text" }));
        var reacted = Data(await Run("TOGGLE_REACTION", new { MessageId = message, Emoji = "👍" }));
        Assert.Equal(1, reacted.GetProperty("Reactions")[0].GetProperty("Count").GetInt32());
        Assert.True(Data(await Run("TOGGLE_PIN", new { MessageId = message })).GetProperty("IsPinned").GetBoolean());
        Data(await Run("SEND_MESSAGE", new { ChannelId = channel, Body = "a reply", ParentId = message }));

        var thread = Data(await Run("GET_THREAD", new { MessageId = message }));
        Assert.Equal(1, thread.GetProperty("Parent").GetProperty("ReplyCount").GetInt32());
        Assert.Equal("a reply", thread.GetProperty("Replies")[0].GetProperty("Body").GetString());
        var history = Data(await Run("GET_EDIT_HISTORY", new { MessageId = message })).EnumerateArray().Select(v => v.GetProperty("Body").GetString()).ToList();
        Assert.Equal(["final text", "first draft"], history);
        var page = Data(await Run("GET_MESSAGES", new { ChannelId = channel }));
        Assert.Equal("final text", page.GetProperty("Messages").EnumerateArray().Single().GetProperty("Body").GetString());
        Assert.Single(Data(await Run("GET_PINNED", new { ChannelId = channel })).EnumerateArray());

        // A reply to a reply is refused: threads are one level deep.
        string reply = Id(await Run("SEND_MESSAGE", new { ChannelId = channel, Body = "another", ParentId = message }));
        Assert.Equal("INVALID_THREAD_PARENT", Code(await Run("SEND_MESSAGE", new { ChannelId = channel, Body = "x", ParentId = reply })));
    }

    [Fact]
    public async Task Channel_rules_guard_names_archiving_ownership_and_owners_only_posting()
    {
        string name = "rules-" + Guid.NewGuid().ToString("N")[..8];
        string channel = Id(await Run("CREATE_CHANNEL", new { Name = name, OwnersOnlyPost = true }));
        Assert.Equal("CHANNEL_NAME_TAKEN", Code(await Run("CREATE_CHANNEL", new { Name = name.ToUpperInvariant() })));
        Assert.Equal("CHANNEL_NAME_RESERVED", Code(await Run("CREATE_CHANNEL", new { Name = "dm-x" })));
        Assert.Equal("AUTO_JOIN_PUBLIC_ONLY", Code(await Run("CREATE_CHANNEL", new { Name = name + "p", IsPrivate = true, AutoJoin = true })));
        Assert.Equal("LAST_OWNER_CANNOT_LEAVE", Code(await Run("LEAVE_CHANNEL", new { ChannelId = channel })));

        // Root hands ownership to another member and, as a plain member, may no longer post.
        string person = await NewPerson();
        Data(await Run("ADD_CHANNEL_MEMBER", new { ChannelId = channel, UserId = person }));
        Data(await Run("SET_MEMBER_ROLE", new { ChannelId = channel, UserId = person, Role = "owner" }));
        Data(await Run("SET_MEMBER_ROLE", new { ChannelId = channel, UserId = host.RootUserId, Role = "member" }));
        Assert.Equal("OWNERS_ONLY_POST", Code(await Run("SEND_MESSAGE", new { ChannelId = channel, Body = "hello" })));

        Data(await Run("ARCHIVE_CHANNEL", new { ChannelId = channel }));
        Assert.Equal("CHANNEL_ARCHIVED", Code(await Run("ADD_CHANNEL_LINK", new { ChannelId = channel, Url = "https://example.org" })));
        string general = Data(await Run("GET_CHANNELS")).EnumerateArray().Single(c => c.GetProperty("IsDefault").GetBoolean()).GetProperty("Id").GetString();
        Assert.Equal("DEFAULT_CHANNEL_PROTECTED", Code(await Run("ARCHIVE_CHANNEL", new { ChannelId = general })));
    }

    [Fact]
    public async Task A_direct_message_keeps_its_people_and_unread_counts_follow_the_read_mark()
    {
        string person = await NewPerson();
        var opened = Data(await Run("OPEN_DIRECT_MESSAGE", new { UserIds = new[] { person } }));
        string dm = opened.GetProperty("Id").GetString();
        Assert.Equal("dm", opened.GetProperty("Kind").GetString());
        Assert.Equal(2, opened.GetProperty("Participants").GetArrayLength());
        Assert.Equal(dm, Id(await Run("OPEN_DIRECT_MESSAGE", new { UserIds = new[] { person, host.RootUserId } })));
        Assert.Equal("NO_PARTICIPANTS", Code(await Run("OPEN_DIRECT_MESSAGE", new { UserIds = new[] { host.RootUserId } })));
        Assert.Equal("USER_NOT_FOUND", Code(await Run("OPEN_DIRECT_MESSAGE", new { UserIds = new[] { Guid.NewGuid() } })));

        string first = Id(await Run("SEND_MESSAGE", new { ChannelId = dm, Body = "one" }));
        Data(await Run("SEND_MESSAGE", new { ChannelId = dm, Body = "two" }));
        int Unread(JsonElement channels) => channels.EnumerateArray().Single(c => c.GetProperty("Id").GetString() == dm).GetProperty("UnreadCount").GetInt32();
        Assert.Equal(0, Unread(Data(await Run("GET_CHANNELS"))));

        Data(await Run("MARK_UNREAD", new { MessageId = first }));
        Assert.Equal(2, Unread(Data(await Run("GET_CHANNELS"))));
        var unread = Data(await Run("GET_UNREADS")).EnumerateArray().Single(c => c.GetProperty("ChannelId").GetString() == dm);
        Assert.Equal(["one", "two"], unread.GetProperty("Messages").EnumerateArray().Select(m => m.GetProperty("Body").GetString()));
        Data(await Run("MARK_CHANNEL_READ", new { ChannelId = dm }));
        Assert.Equal(0, Unread(Data(await Run("GET_CHANNELS"))));
    }

    [Fact]
    public async Task Status_presence_and_do_not_disturb()
    {
        Assert.Equal("On leave", Data(await Run("SET_MY_STATUS", new { Emoji = "🏖", Text = "On leave" })).GetProperty("Text").GetString());
        Assert.Equal("STATUS_TOO_LONG", Code(await Run("SET_MY_STATUS", new { Text = new string('x', 101) })));
        var presence = Data(await Run("GET_PRESENCE", new { UserIds = new[] { host.RootUserId } }));
        Assert.Contains(host.RootUserId, presence.GetProperty("Online").EnumerateArray().Select(o => o.GetString()));

        var until = Data(await Run("SET_DND", new { Until = DateTime.UtcNow.AddHours(1) }));
        Assert.True(until.GetProperty("DndActive").GetBoolean());
        // A weekly window every day from the current UTC hour holds now; one that ended does not.
        string start = DateTime.UtcNow.AddMinutes(-1).ToString("HH:mm"), end = DateTime.UtcNow.AddMinutes(2).ToString("HH:mm");
        if (string.CompareOrdinal(start, end) < 0)
            Assert.True(Data(await Run("SET_DND", new { Start = start, End = end, TimeZone = "UTC" })).GetProperty("DndActive").GetBoolean());
        Assert.Equal("INVALID_DND", Code(await Run("SET_DND", new { Start = "25:00", End = "07:00" })));
        Assert.Equal("INVALID_DND", Code(await Run("SET_DND", new { Until = DateTime.UtcNow.AddHours(-1) })));
        Assert.False(Data(await Run("SET_DND", new { })).GetProperty("DndActive").GetBoolean());
    }

    [Fact]
    public async Task A_canvas_made_from_a_template_refuses_a_stale_save_and_keeps_versions()
    {
        string channel = await NewChannel("canvas");
        Assert.Contains("meeting-notes", Data(await Run("GET_CANVAS_TEMPLATES")).EnumerateArray().Select(t => t.GetProperty("Id").GetString()));
        var canvas = Data(await Run("CREATE_CANVAS", new { ChannelId = channel, TemplateId = "meeting-notes" }));
        Assert.Equal("Meeting notes", canvas.GetProperty("Title").GetString());
        Assert.Equal("Agenda", canvas.GetProperty("Blocks")[1].GetProperty("Text").GetString());
        string id = canvas.GetProperty("Id").GetString(), seen = canvas.GetProperty("EditedAt").GetString();

        Data(await Run("SAVE_CANVAS", new { CanvasId = id, BaseEditedAt = seen, Blocks = new[] { new { Id = "b1", Type = "p", Text = "new" } } }));
        Assert.Equal("CANVAS_CONFLICT", Code(await Run("SAVE_CANVAS", new { CanvasId = id, BaseEditedAt = seen, Title = "stale" })));
        var version = Data(await Run("GET_CANVAS_VERSIONS", new { CanvasId = id })).EnumerateArray().Single();
        Data(await Run("RESTORE_CANVAS_VERSION", new { VersionId = version.GetProperty("Id").GetString() }));
        Assert.Equal("Agenda", Data(await Run("GET_CANVAS", new { CanvasId = id })).GetProperty("Blocks")[1].GetProperty("Text").GetString());

        var feedback = Data(await Run("ADD_CANVAS_COMMENT", new { CanvasId = id, BlockId = "b1", Body = "looks good" }));
        Assert.Equal("looks good", feedback.GetProperty("Comments")[0].GetProperty("Body").GetString());
        Assert.Equal("CANVAS_TEMPLATE_NOT_FOUND", Code(await Run("CREATE_CANVAS", new { ChannelId = channel, TemplateId = Guid.NewGuid().ToString() })));
    }

    [Fact]
    public async Task A_poll_counts_votes_until_its_author_closes_it()
    {
        string channel = await NewChannel("poll");
        Assert.Equal("INVALID_POLL", Code(await Run("CREATE_POLL", new { ChannelId = channel, Question = "Lunch?", Options = new[] { "Pizza" } })));
        string poll = Id(await Run("CREATE_POLL", new { ChannelId = channel, Question = "Lunch?", Options = new[] { "Pizza", "Sushi" } }));

        var voted = Data(await Run("VOTE_POLL", new { MessageId = poll, OptionIds = new[] { "2" } })).GetProperty("Poll");
        Assert.Equal(1, voted.GetProperty("Options")[1].GetProperty("Votes").GetInt32());
        Assert.Equal(["2"], voted.GetProperty("MyVotes").EnumerateArray().Select(v => v.GetString()));
        Assert.Equal("INVALID_POLL_VOTE", Code(await Run("VOTE_POLL", new { MessageId = poll, OptionIds = new[] { "1", "2" } })));
        // A new vote replaces the old one.
        voted = Data(await Run("VOTE_POLL", new { MessageId = poll, OptionIds = new[] { "1" } })).GetProperty("Poll");
        Assert.Equal(0, voted.GetProperty("Options")[1].GetProperty("Votes").GetInt32());
        Assert.Equal(1, voted.GetProperty("TotalVoters").GetInt32());

        Data(await Run("CLOSE_POLL", new { MessageId = poll }));
        Assert.Equal("POLL_CLOSED", Code(await Run("VOTE_POLL", new { MessageId = poll, OptionIds = new[] { "2" } })));
    }

    [Fact]
    public async Task Lists_keep_item_order_and_saved_items_remind_once()
    {
        string channel = await NewChannel("lists");
        var list = Data(await Run("CREATE_LIST", new { ChannelId = channel, Title = "Hiring", Template = "interview_pipeline" }));
        string listId = list.GetProperty("Id").GetString();
        Assert.Equal("candidate", list.GetProperty("Columns")[0].GetProperty("Key").GetString());
        Data(await Run("SAVE_LIST_ITEM", new { ListId = listId, Values = new Dictionary<string, string> { ["candidate"] = "Bo", ["unknown"] = "x" } }));
        Data(await Run("SAVE_LIST_ITEM", new { ListId = listId, Values = new Dictionary<string, string> { ["candidate"] = "Al" }, Position = 0 }));
        var items = Data(await Run("GET_LIST_ITEMS", new { Id = listId })).GetProperty("Items").EnumerateArray().ToList();
        Assert.Equal(["Al", "Bo"], items.Select(i => i.GetProperty("Values").GetProperty("candidate").GetString()));
        Assert.False(items[1].GetProperty("Values").TryGetProperty("unknown", out _));
        Assert.Equal("INVALID_LIST", Code(await Run("CREATE_LIST", new { ChannelId = channel, Title = "x", Template = "nope" })));

        string message = Id(await Run("SEND_MESSAGE", new { ChannelId = channel, Body = "read later" }));
        Assert.True(Data(await Run("TOGGLE_SAVED", new { MessageId = message })).GetProperty("IsSaved").GetBoolean());
        Assert.Equal("INVALID_REMINDER", Code(await Run("SET_REMINDER", new { MessageId = message, RemindAt = DateTime.UtcNow.AddMinutes(-1) })));
        Data(await Run("SET_REMINDER", new { MessageId = message, RemindAt = DateTime.UtcNow.AddSeconds(1) }));
        Data(await Run("REMIND_ME", new { RemindAt = DateTime.UtcNow.AddSeconds(1), Text = "call Bo" }));
        await Task.Delay(1500);

        var due = Data(await Run("GET_DUE_REMINDERS")).EnumerateArray().Select(i => i.GetProperty("Message").GetProperty("Body").GetString()).ToList();
        Assert.Contains("read later", due);
        Assert.Contains("call Bo", due);
        Assert.Empty(Data(await Run("GET_DUE_REMINDERS")).EnumerateArray());
    }

    [Fact]
    public async Task An_incoming_webhook_posts_with_its_secret_and_a_keyword_workflow_answers_in_the_thread()
    {
        string channel = await NewChannel("hooks");
        var hook = Data(await Run("CREATE_CHANNEL_WEBHOOK", new { ChannelId = channel, Name = "CI" }));
        string hookId = hook.GetProperty("Id").GetString(), secret = hook.GetProperty("Secret").GetString();

        // The webhook is called without a session, as an outside service calls it.
        var posted = await host.RunAction("OBROVIK_APP_NEXUS_HANDLE_INCOMING_WEBHOOK", new { HookId = hookId, Secret = secret, Payload = "{\"text\":\"build green\"}" });
        Data(posted);
        Assert.Equal("WEBHOOK_NOT_FOUND", Code(await host.RunAction("OBROVIK_APP_NEXUS_HANDLE_INCOMING_WEBHOOK", new { HookId = hookId, Secret = "wrong", Payload = "{}" })));
        var last = Data(await Run("GET_MESSAGES", new { ChannelId = channel })).GetProperty("Messages").EnumerateArray().Last();
        Assert.Equal("build green", last.GetProperty("Body").GetString());
        Assert.Equal("CI", last.GetProperty("AppName").GetString());
        Data(await Run("UPDATE_CHANNEL_WEBHOOK", new { Id = hookId, IsEnabled = false }));
        Assert.Equal("WEBHOOK_DISABLED", Code(await host.RunAction("OBROVIK_APP_NEXUS_HANDLE_INCOMING_WEBHOOK", new { HookId = hookId, Secret = secret, Payload = "hi" })));

        Assert.Equal("INVALID_WORKFLOW", Code(await Run("SAVE_CHANNEL_WORKFLOW", new { ChannelId = channel, Name = "Helper", Trigger = "keyword", Text = "x" })));
        Data(await Run("SAVE_CHANNEL_WORKFLOW", new { ChannelId = channel, Name = "Helper", Trigger = "keyword", Keywords = new[] { "Help" }, Text = "Docs for {{channel}}" }));
        string question = Id(await Run("SEND_MESSAGE", new { ChannelId = channel, Body = "I need help" }));
        var answer = Data(await Run("GET_THREAD", new { MessageId = question })).GetProperty("Replies").EnumerateArray().Single();
        Assert.Equal("Helper", answer.GetProperty("AppName").GetString());
        Assert.StartsWith("Docs for #hooks-", answer.GetProperty("Body").GetString());
    }

    [Fact]
    public async Task A_channel_exports_as_csv_and_admin_actions_are_audited()
    {
        string channel = await NewChannel("export");
        Data(await Run("SEND_MESSAGE", new { ChannelId = channel, Body = "say \"hi\"" }));
        var export = Data(await Run("EXPORT_CHANNEL", new { ChannelId = channel, Format = "csv" }));
        Assert.Equal("text/csv", export.GetProperty("ContentType").GetString());
        Assert.Contains(",\"Root User\",,\"say \"\"hi\"\"\"", export.GetProperty("Content").GetString());
        Assert.Equal("INVALID_EXPORT_FORMAT", Code(await Run("EXPORT_CHANNEL", new { ChannelId = channel, Format = "pdf" })));

        var entries = Data(await Run("GET_AUDIT_LOG", new { Action = "channel." })).GetProperty("Entries").EnumerateArray()
            .Where(e => e.GetProperty("ChannelId").GetString() == channel).Select(e => e.GetProperty("Action").GetString()).ToList();
        Assert.Equal(["channel.exported", "channel.created"], entries);
    }

    [Fact]
    public async Task Tasks_and_Notes_share_their_items_into_a_conversation_as_cards()
    {
        string me = Id(await Run("GET_ME"));
        Assert.Equal(host.RootUserId, me);
        var targets = Data(await host.RunAsRoot("OBROVIK_APP_TASKS_GET_NEXUS_SHARE_TARGETS", new { })).GetProperty("Conversations");
        var general = targets.EnumerateArray().Single(t => t.GetProperty("Name").GetString() == "#general");
        string channel = general.GetProperty("Id").GetString();

        string task = Data(await host.RunAsRoot("OBROVIK_APP_TASKS_INSERT_TASK", new { Data = new { Title = "Write report" } })).GetString();
        var shared = Data(await host.RunAsRoot("OBROVIK_APP_TASKS_SHARE_TO_NEXUS",
            new { ChannelId = channel, ItemId = task, Title = "Write report", Comment = "please look", Fields = new[] { new { Label = "Due", Value = "Friday" } } }));
        Assert.Equal("please look", shared.GetProperty("Body").GetString());
        Assert.Equal("OBROVIK_APP_TASKS", shared.GetProperty("Card").GetProperty("SourceApp").GetString());
        Assert.EndsWith("/app/tasks/" + task, shared.GetProperty("Card").GetProperty("Url").GetString());

        string note = Data(await host.RunAsRoot("OBROVIK_APP_NOTES_INSERT_NOTE", new { Data = new { Title = "Idea", Content = "x" } })).GetString();
        var noteShare = Data(await host.RunAsRoot("OBROVIK_APP_NOTES_SHARE_TO_NEXUS", new { ChannelId = channel, ItemId = note, Title = "Idea" }));
        Assert.Equal("Idea", noteShare.GetProperty("Card").GetProperty("Title").GetString());

        // The share action checks the card it is handed.
        Assert.Equal("INVALID_CARD", Code(await Run("SHARE_TO_CONVERSATION", new { ChannelId = channel, Card = new { Source = "x", Title = "t", Url = "javascript:alert(1)" } })));
    }

    [Fact]
    public async Task A_message_is_pushed_encrypted_and_signed_to_the_other_members_browsers()
    {
        using var push = await WebPushStandIn.StartAsync(host.RepositoryRoot);
        var subscription = await (await push.Client.PostAsync("subscriptions", null)).Content.ReadFromJsonAsync<JsonElement>();
        string endpoint = subscription.GetProperty("Endpoint").GetString();
        Assert.Equal("INVALID_PUSH_SUBSCRIPTION", Code(await Run("SAVE_PUSH_SUBSCRIPTION", new { Endpoint = endpoint, P256dh = "short", Auth = "x" })));
        Data(await Run("SAVE_PUSH_SUBSCRIPTION", subscription));

        // Only root signs in here, so the subscription is handed to the other person as their browser's.
        string person = await NewPerson();
        await using (var connection = new NpgsqlConnection(host.ConnectionString))
        {
            await connection.OpenAsync();
            await using var command = new NpgsqlCommand("UPDATE system.\"OBROVIK_APP_NEXUS_PUSH_SUBSCRIPTIONS\" SET \"User\" = @user WHERE \"Endpoint\" = @endpoint", connection);
            command.Parameters.AddWithValue("user", Guid.Parse(person));
            command.Parameters.AddWithValue("endpoint", endpoint);
            Assert.Equal(1, await command.ExecuteNonQueryAsync());
        }

        string dm = Id(await Run("OPEN_DIRECT_MESSAGE", new { UserIds = new[] { person } }));
        Data(await Run("SEND_MESSAGE", new { ChannelId = dm, Body = "ping\nfrom root" }));
        JsonElement[] received = [];
        for (int i = 0; i < 50 && received.Length == 0; i++, await Task.Delay(100))
            received = await push.Client.GetFromJsonAsync<JsonElement[]>(new Uri(endpoint).AbsolutePath);
        using var payload = JsonDocument.Parse(received.Single().GetString());
        Assert.Equal("Root User", payload.RootElement.GetProperty("title").GetString());
        Assert.Equal("ping from root", payload.RootElement.GetProperty("body").GetString());
        Assert.Equal(dm, payload.RootElement.GetProperty("tag").GetString());
    }
}
