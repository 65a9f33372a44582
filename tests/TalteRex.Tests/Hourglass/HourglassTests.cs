/*
 * Drives the Hourglass app through the shared host. Most calls run as root, and the action names
 * and collection names both start with the same prefix. Records are created through the generic
 * INSERT_RECORD action and read back through the app's GET_ actions, whose rows are unpacked from
 * the Data array. Media goes up through the multipart RunFormAction endpoint, and source-control
 * pushes are posted straight to the webhook URL with a computed signature. Helpers assert success
 * where a call must work, and refusals are checked by ErrorCode or by AdditionalErrorInformation.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Npgsql;
using TalteRex.Tests.SourceControl;

namespace TalteRex.Tests.Hourglass;

/// <summary>The Hourglass app (projects, work items, timesheets, source-control webhooks), called as root.</summary>
[Collection(HostCollection.Name)]
public class HourglassTests(HostFixture host)
{
    /// <summary>
    /// Prefix joined with action suffixes such as INSERT_RECORD or GET_WORK_ITEMS to form the
    /// action name.
    /// </summary>
    private const string App = "OBROVIK_APP_HOURGLASS_";
    /// <summary>
    /// Same text as App, but joined with collection suffixes such as WORK_ITEMS to form the
    /// collection name passed in the Collection field.
    /// </summary>
    private const string Collection = "OBROVIK_APP_HOURGLASS_";

    [Fact]
    public async Task Projects_sprints_and_work_items_are_created_and_numbered_in_turn()
    {
        // Each test makes its own randomly named project, so its rows can be told apart from other
        // tests' rows in the shared database.
        Guid project = await CreateProject();
        Guid sprint = await Insert("SPRINTS", new { Project = project, Name = "Sprint 1", StartDate = "2026-01-01T00:00:00Z" });
        Guid first = await Insert("WORK_ITEMS", new { Project = project, Name = "First", Sprint = sprint });
        // The Index of 500 passed here has no effect on the check below, which expects this item
        // to follow the first one directly.
        Guid second = await Insert("WORK_ITEMS", new { Project = project, Name = "Second", Index = 500 });

        // A work item with no Project is refused with DATA_NOT_VALID rather than stored.
        Assert.Equal("DATA_NOT_VALID", Code(await host.RunAsRoot(App + "INSERT_RECORD", new { Collection = Collection + "WORK_ITEMS", Data = new { Name = "Nowhere" } })));
        // The Index of 900 passed here does not disturb the numbering either: the assertion below
        // still needs second to be first's Index plus one.
        await Expect(App + "UPDATE_RECORD", new { Collection = Collection + "WORK_ITEMS", Id = first, Data = new { Name = "First, renamed", Index = 900 } });

        // GET_WORK_ITEMS returns items of every project, so the rows are narrowed to this test's
        // project first.
        var items = Rows(await Expect(App + "GET_WORK_ITEMS", new { })).Where(r => r.GetProperty("Project").GetGuid() == project).ToList();
        int Index(Guid id) => items.Single(r => r.GetProperty("Id").GetGuid() == id).GetProperty("Index").GetInt32();
        // Holds only if indexes are handed out in creation order regardless of the values
        // supplied. For example, if first got 7, second must have 8.
        Assert.Equal(Index(first) + 1, Index(second));
        Assert.Equal("First, renamed", items.Single(r => r.GetProperty("Id").GetGuid() == first).GetProperty("Name").GetString());
        Assert.Contains(Rows(await Expect(App + "GET_SPRINTS", new { })), r => r.GetProperty("Id").GetGuid() == sprint);
    }

    [Fact]
    public async Task Comments_links_and_history_hang_off_their_work_item()
    {
        Guid project = await CreateProject();
        Guid item = await Insert("WORK_ITEMS", new { Project = project, Name = "Talked about" });
        Guid other = await Insert("WORK_ITEMS", new { Project = project, Name = "Linked" });

        // The comment names its item only through ResourceValue. The assertion below shows that
        // the server fills ResourceType with "workitem".
        await Insert("COMMENTS", new { ResourceValue = item, Comment = "Looks good" });
        var comment = Assert.Single(Rows(await Expect(App + "GET_WORK_ITEM_COMMENTS", new { WorkItem = item.ToString() })));
        Assert.Equal("workitem", comment.GetProperty("ResourceType").GetString());

        // A link from a work item to itself is refused.
        Assert.Equal("DATA_NOT_VALID", Code(await host.RunAsRoot(App + "INSERT_RECORD", new { Collection = Collection + "WORK_ITEM_LINKS", Data = new { WorkItem = item, LinkedWorkItem = item } })));
        Guid link = await Insert("WORK_ITEM_LINKS", new { WorkItem = item, LinkedWorkItem = other });
        // The link is looked up from its LinkedWorkItem end, so a link is found by the item it
        // points at, not only by the item that made it.
        Assert.Equal(link, Assert.Single(Rows(await Expect(App + "GET_WORK_ITEM_LINKS", new { WorkItem = other.ToString() }))).GetProperty("Id").GetGuid());

        await Insert("WORK_ITEM_HISTORY", new { WorkItem = item, Changes = new { Name = new { OldValue = "a", NewValue = "b" } } });
        var history = Assert.Single(Rows(await Expect(App + "GET_WORK_ITEM_HISTORY", new { WorkItem = item.ToString() })));
        // Changes is sent as an object but comes back as a JSON string, so it is parsed before
        // Name.NewValue is read.
        Assert.Equal("b", JsonDocument.Parse(history.GetProperty("Changes").GetString()).RootElement.GetProperty("Name").GetProperty("NewValue").GetString());
        // WorkItem must parse as an id; free text is refused rather than matching nothing.
        Assert.Equal("DATA_NOT_VALID", Code(await host.RunAsRoot(App + "GET_WORK_ITEM_HISTORY", new { WorkItem = "not an id" })));
    }

    [Fact]
    public async Task An_attached_file_is_listed_by_name_and_downloaded_back()
    {
        Guid item = await Insert("WORK_ITEMS", new { Project = await CreateProject(), Name = "With a file" });
        // The bytes 0 and 255 after the text check that the round trip keeps binary content, not
        // only readable text.
        byte[] bytes = [.. "spec "u8, 0, 1, 255];
        Guid media = await Upload("spec.bin", bytes);

        await Insert("WORK_ITEM_ATTACHMENTS", new { WorkItem = item, Media = media });
        Assert.Equal("spec.bin", Assert.Single(Rows(await Expect(App + "GET_WORK_ITEM_ATTACHMENTS", new { WorkItem = item.ToString() }))).GetProperty("FileName").GetString());
        // DOWNLOAD_ATTACHMENT takes the media id, not the attachment record's id, and returns the
        // content base64-encoded in Data.BytesResult.
        var file = (await Expect(App + "DOWNLOAD_ATTACHMENT", new { Id = media })).GetProperty("Data");
        Assert.Equal(bytes, file.GetProperty("BytesResult").GetBytesFromBase64());

        // An id with no media behind it is reported as MEDIA_NOT_FOUND.
        Assert.Equal("MEDIA_NOT_FOUND", Code(await host.RunAsRoot(App + "DOWNLOAD_ATTACHMENT", new { Id = Guid.NewGuid() })));
        // Media must be an id; the text "none" is refused.
        Assert.Equal("DATA_NOT_VALID", Code(await host.RunAsRoot(App + "INSERT_RECORD", new { Collection = Collection + "WORK_ITEM_ATTACHMENTS", Data = new { WorkItem = item, Media = "none" } })));
    }

    [Fact]
    public async Task Time_is_logged_in_the_active_organization_and_the_hr_view_is_refused_to_others()
    {
        Guid organization = await ActiveOrganization();
        Guid item = await Insert("WORK_ITEMS", new { Project = await CreateProject(), Name = "Timed" });
        // A random Organization is supplied on purpose.
        Guid sheet = await Insert("TIMESHEETS", new { WorkItem = item, Organization = Guid.NewGuid(), Date = "2026-01-05T00:00:00Z", Hours = 2.5 });

        var own = Rows(await Expect(App + "GET_TIMESHEETS", new { })).Single(r => r.GetProperty("Id").GetGuid() == sheet);
        // The sheet is read back with root's active organization, so the supplied organization is
        // replaced on insert.
        Assert.Equal(organization, own.GetProperty("Organization").GetGuid());
        Assert.Equal(2.5m, own.GetProperty("Hours").GetDecimal());
        // The HR view is asked for one user's sheets; root sees the sheet it just logged.
        var byRoot = Rows(await Expect(App + "GET_HR_TIMESHEETS", new { User = host.RootUserId }));
        Assert.Contains(byRoot, r => r.GetProperty("Id").GetGuid() == sheet);

        // A freshly signed-up user with its own cookie is refused the HR view.
        var (_, cookie) = await Signup();
        Assert.Equal("UNAUTHORIZED_ACCESS", Code(await host.RunAction(App + "GET_HR_TIMESHEETS", new { }, cookie)));
    }

    [Fact]
    public async Task Only_members_of_the_organization_are_assigned_to_a_project_and_once()
    {
        Guid project = await CreateProject();
        // The new user is not yet a member of root's active organization.
        var (user, _) = await Signup();
        var assign = new { User = user, Project = project };
        // This refusal is checked by its AdditionalErrorInformation text, not by an error code.
        Assert.Equal("This person is not a member of the organization", (await host.RunAsRoot(App + "ASSIGN_USER_PROJECT", assign)).GetProperty("AdditionalErrorInformation").GetString());

        // Adding the user to the active organization makes the same assignment acceptable.
        await Expect("OBROVIK_PROVIDER_AUTHENTICATION_IMPORT_ORGANIZATION_MEMBER", new { OrganizationId = await ActiveOrganization(), UserId = user, Role = "Member" });
        // Data holds the id of the assignment, which REMOVE_USER_PROJECT takes later.
        Guid membership = (await Expect(App + "ASSIGN_USER_PROJECT", assign)).GetProperty("Data").GetGuid();
        // Repeating the identical assignment is refused.
        Assert.Equal("This project is already assigned to this user", (await host.RunAsRoot(App + "ASSIGN_USER_PROJECT", assign)).GetProperty("AdditionalErrorInformation").GetString());
        Assert.Contains(Rows(await Expect(App + "GET_USERS", new { })), u => u.GetProperty("Id").GetGuid() == user);

        await Expect(App + "REMOVE_USER_PROJECT", new { Id = membership });
        Assert.DoesNotContain(Rows(await Expect(App + "GET_USER_PROJECTS", new { })), r => r.GetProperty("Id").GetGuid() == membership);
    }

    [Fact]
    public async Task A_signed_push_mentioning_work_items_lands_in_their_history_once()
    {
        Guid project = await CreateProject();
        Guid first = await Insert("WORK_ITEMS", new { Project = project, Name = "Pushed to" });
        Guid second = await Insert("WORK_ITEMS", new { Project = project, Name = "Also pushed to" });
        // The indexes are read so the commit message can mention the items the way a developer
        // would.
        var items = Rows(await Expect(App + "GET_WORK_ITEMS", new { }));
        int Index(Guid id) => items.Single(r => r.GetProperty("Id").GetGuid() == id).GetProperty("Index").GetInt32();
        // Account plus eight random hex characters gives each run its own repository name.
        string repository = GitHubStandIn.Account + "/hg-" + Guid.NewGuid().ToString("N")[..8];
        await Expect(App + "ADD_PROJECT_REPOSITORY", new { Project = project.ToString(), Provider = "github", Repository = $"https://github.com/{repository}.git" });
        // The fresh project has exactly one repository, and adding it left it Active.
        Assert.Equal("Active", Assert.Single(Rows(await Expect(App + "GET_PROJECT_REPOSITORIES", new { Project = project.ToString() }))).GetProperty("ConnectionStatus").GetString());

        // Twenty random bytes give a 40-character lowercase hex commit id.
        string sha = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(20));
        // The body follows the GitHub push event shape. Its one commit mentions both items by "#"
        // and index, once with an upper-case prefix and once with a lower-case one. For example,
        // indexes 7 and 8 give "Fix OBROVIK#7 and obrovik#8".
        string payload = JsonSerializer.Serialize(new
        {
            @ref = "refs/heads/main",
            repository = new { id = RandomNumberGenerator.GetInt32(int.MaxValue), full_name = repository, html_url = "https://github.com/" + repository },
            pusher = new { name = "root", email = HostFixture.RootEmail },
            commits = new[] { new { id = sha, message = $"Fix OBROVIK#{Index(first)} and obrovik#{Index(second)}", distinct = true, author = new { name = "Root", email = HostFixture.RootEmail, username = "root" } } },
        });
        // Signed with a different secret, the same body is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, await Push(payload, "another secret"));
        // The correctly signed body is sent twice; Push gives each send its own delivery id.
        Assert.Equal(HttpStatusCode.OK, await Push(payload, GitHubStandIn.WebhookSecret));
        Assert.Equal(HttpStatusCode.OK, await Push(payload, GitHubStandIn.WebhookSecret));

        // One entry per item shows that both mentions matched despite the case difference. It also
        // shows the repeated push, with its new delivery id, added no second entry.
        foreach (Guid item in new[] { first, second })
        {
            var entry = Assert.Single(Rows(await Expect(App + "GET_WORK_ITEM_HISTORY", new { WorkItem = item.ToString() })));
            Assert.Equal(sha, entry.GetProperty("CommitSha").GetString());
            // Root's email is both pusher and author, and the entry is credited to root; CreatedBy
            // is compared as a string.
            Assert.Equal(host.RootUserId, entry.GetProperty("CreatedBy").GetString());
        }
    }

    [Fact]
    public async Task Bootstrap_and_lookups_carry_the_seeded_lists_and_setup_gives_old_projects_an_organization()
    {
        // Pins the number of seeded work item statuses.
        Assert.Equal(9, Rows(await Expect(App + "GET_LOOKUP", new { Collection = Collection + "WORK_ITEM_STATUS" })).Count);
        Guid project = await CreateProject();
        var bootstrap = (await Expect(App + "GET_BOOTSTRAP", new { })).GetProperty("Data");
        Assert.Contains(bootstrap.GetProperty("Projects").EnumerateArray(), p => p.GetProperty("Id").GetGuid() == project);
        // Pins the number of seeded link types offered by the bootstrap data.
        Assert.Equal(4, bootstrap.GetProperty("WorkItemLinkTypes").GetArrayLength());

        // The legacy project is written straight to the table with only Id, Name and CreatedOn, so
        // it carries no organization.
        Guid legacy = Guid.NewGuid();
        await using (var connection = new NpgsqlConnection(host.ConnectionString))
        {
            await connection.OpenAsync();
            // The table lives in the system schema and is quoted because its name is upper-case.
            await using var insert = new NpgsqlCommand("INSERT INTO system.\"OBROVIK_APP_HOURGLASS_PROJECTS\" (\"Id\", \"Name\", \"CreatedOn\") VALUES (@id, @name, now())", connection);
            insert.Parameters.AddWithValue("id", legacy);
            insert.Parameters.AddWithValue("name", "Legacy");
            await insert.ExecuteNonQueryAsync();
        }
        // Without an organization the project stays out of GET_PROJECTS until SETUP_ORGANIZATIONS
        // gives it one.
        Assert.DoesNotContain(Rows(await Expect(App + "GET_PROJECTS", new { })), p => p.GetProperty("Id").GetGuid() == legacy);
        await Expect(App + "SETUP_ORGANIZATIONS", new { });
        Assert.Contains(Rows(await Expect(App + "GET_PROJECTS", new { })), p => p.GetProperty("Id").GetGuid() == legacy);
    }

    /// <summary>
    /// Eight random hex characters keep project names distinct across tests.
    /// </summary>
    private async Task<Guid> CreateProject() => await Insert("PROJECTS", new { Name = "Project " + Guid.NewGuid().ToString("N")[..8] });

    /// <summary>
    /// Prefixes both the action and the collection, asserts success, and returns the new record's
    /// id from Data.
    /// </summary>
    private async Task<Guid> Insert(string collection, object data)
        => (await Expect(App + "INSERT_RECORD", new { Collection = Collection + collection, Data = data })).GetProperty("Data").GetGuid();

    /// <summary>
    /// Sends null data. Returns the id of root's active organization, which timesheets and
    /// memberships are checked against.
    /// </summary>
    private async Task<Guid> ActiveOrganization()
        => (await Expect("OBROVIK_PROVIDER_AUTHENTICATION_GET_ACTIVE_ORGANIZATION", null)).GetProperty("Data").GetProperty("Id").GetGuid();

    /// <summary>
    /// The random username doubles as the email's local part. The call returns the new user's id
    /// and the cookie from logging in with the fixed password.
    /// </summary>
    private async Task<(Guid Id, string Cookie)> Signup()
    {
        string name = "hg" + Guid.NewGuid().ToString("N")[..8];
        var signup = await host.RunAction("OBROVIK_PROVIDER_AUTHENTICATION_SIGNUP", new { Username = name, Email = name + "@example.com", Password = "Member#Pass123", Fullname = name });
        return (signup.GetProperty("Data").GetProperty("Id").GetGuid(), await host.Login(name + "@example.com", "Member#Pass123"));
    }

    /// <summary>
    /// Posts a three-part form: Action names the media upload, MetaData carries the file name and
    /// media source as JSON, and FormFile carries the bytes. The root cookie is added by hand
    /// because this bypasses RunAsRoot.
    /// </summary>
    private async Task<Guid> Upload(string name, byte[] bytes)
    {
        using var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var form = new MultipartFormDataContent
        {
            { new StringContent("OBROVIK_PROVIDER_MEDIA_UPLOAD_MEDIA"), "Action" },
            { new StringContent(JsonSerializer.Serialize(new { FileName = name, MediaSource = "OBROVIK_PLUGIN_MEDIA_FILE" })), "MetaData" },
            { file, "FormFile", name },
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, "core/RunFormAction") { Content = form };
        request.Headers.Add("Cookie", host.RootCookie);
        using var response = await host.Client.SendAsync(request);
        var result = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(result.GetProperty("Success").GetBoolean(), result.ToString());
        // Data is the id of the stored media item.
        return result.GetProperty("Data").GetGuid();
    }

    /// <summary>
    /// Returns only the status code, since the webhook answers with HTTP status rather than an
    /// action result.
    /// </summary>
    private async Task<HttpStatusCode> Push(string payload, string secret)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "core/webhook/OBROVIK_APP_HOURGLASS_SOURCE_CONTROL")
        {
            Content = new StringContent(payload, Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("X-GitHub-Event", "push");
        request.Headers.Add("X-GitHub-Delivery", Guid.NewGuid().ToString());
        // The signature is "sha256=" plus the lowercase hex HMAC-SHA256 of the body keyed by the
        // secret. It is computed over the same UTF-8 bytes the content sends, so any change to the
        // body would spoil it.
        request.Headers.Add("X-Hub-Signature-256", "sha256=" + Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(payload))));
        using var response = await host.Client.SendAsync(request);
        return response.StatusCode;
    }

    /// <summary>
    /// Asserts Success and puts the whole result JSON in the failure message, so a refused call
    /// shows its error code.
    /// </summary>
    private async Task<JsonElement> Expect(string action, object data)
    {
        var result = await host.RunAsRoot(action, data);
        Assert.True(result.GetProperty("Success").GetBoolean(), result.ToString());
        return result;
    }

    /// <summary>
    /// Copies the Data array into a list; it throws if Data is not an array.
    /// </summary>
    private static List<JsonElement> Rows(JsonElement result) => [.. result.GetProperty("Data").EnumerateArray()];

    /// <summary>
    /// Reads ErrorCode from a result that is expected to fail.
    /// </summary>
    private static string Code(JsonElement result) => result.GetProperty("ErrorCode").GetString();
}
