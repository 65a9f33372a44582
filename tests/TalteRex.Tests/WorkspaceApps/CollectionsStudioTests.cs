/*
 * Checks the collections studio app as root on the shared host. GET_COLLECTIONS_INFORMATION lists
 * component collections only to users named in the SHOW_ALL_RW_COLLECTIONS setting. The tests also
 * add and remove an attribute on the portal's holidays collection and check that a new collection
 * is refused without an entitlement. Connection strings are listed by name with their contents
 * hidden. A random suffix on each test instance keeps the names it creates apart.
 */
using System.Text.Json;

namespace TalteRex.Tests.WorkspaceApps;

/// <summary>The collections studio app: collections, attributes, the collection limit, bindings and connection strings.</summary>
[Collection(HostCollection.Name)]
public class CollectionsStudioTests(HostFixture host)
{
    private const string Prefix = "OBROVIK_APP_COLLECTIONS_STUDIO_";
    private const string Holidays = "OBROVIK_APP_PORTAL_HOLIDAYS";
    private readonly string _suffix = Guid.NewGuid().ToString("N")[..8];

    [Fact]
    public async Task Component_collections_are_listed_only_to_users_allowed_to_see_them_all()
    {
        // An empty user list hides component collections such as holidays. Naming the root user's
        // id shows holidays with its component and all four permissions.
        await ShowAllTo("");
        Assert.False((await Ok("GET_COLLECTIONS_INFORMATION", new { })).GetProperty("Data").TryGetProperty(Holidays, out _));

        await ShowAllTo(host.RootUserId);
        var holidays = (await Ok("GET_COLLECTIONS_INFORMATION", new { })).GetProperty("Data").GetProperty(Holidays);
        Assert.Equal("OBROVIK_APP_PORTAL", holidays.GetProperty("Component").GetString());
        Assert.Equal(["Read", "Write", "Update", "Delete"], holidays.GetProperty("Permissions").EnumerateArray().Select(p => p.GetString()));
    }

    [Fact]
    public async Task An_attribute_is_added_to_a_collection_and_deleted()
    {
        string attribute = "Region" + _suffix;
        // A suffixed attribute name lets the test add and delete its own attribute on the shared
        // holidays collection.
        await Ok("ADD_ATTRIBUTE", new { Collection = Holidays, AttributeInfo = new { Name = attribute, Datatype = "ShortText" } });
        Assert.Contains(attribute, await AttributeNames());
        await Ok("DELETE_ATTRIBUTE", new { Collection = Holidays, Attribute = attribute });
        Assert.DoesNotContain(attribute, await AttributeNames());
    }

    [Fact]
    public async Task Creating_a_collection_answers_as_the_plan_allows()
    {
        // A standalone workspace is granted no collection limit, so every create is refused.
        var created = await host.RunAsRoot(Prefix + "CREATE_COLLECTION", new { Collection = "NOTES_" + _suffix, Attributes = new[] { new { Name = "Title", Datatype = "ShortText" } } });
        Assert.Equal("ENTITLEMENT_INSUFICENT", created.GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public async Task Bindings_are_listed_and_connection_strings_are_kept_without_showing_them()
    {
        Assert.Contains((await Ok("LIST_BINDINGS", new { })).GetProperty("Data").EnumerateArray(), b => b.GetProperty("Name").GetString() == "default");

        string name = "reporting" + _suffix;
        // After the save, the name must appear in the listing while the password inside the
        // connection string must not.
        await Ok("CREATE_CONNECTION_STRING", new { Name = name, ConnectionString = "Host=localhost;Database=reporting;Password=secret" });
        string list = (await Ok("LIST_CONNECTION_STRINGS", new { })).GetProperty("Data").ToString();
        Assert.Contains(name, list);
        Assert.DoesNotContain("secret", list);

        // The name Platform can't be used for a new connection string.
        var reserved = await host.RunAsRoot(Prefix + "CREATE_CONNECTION_STRING", new { Name = "Platform", ConnectionString = "Host=elsewhere" });
        Assert.False(reserved.GetProperty("Success").GetBoolean());
    }

    /// <summary>
    /// Sets the app's SHOW_ALL_RW_COLLECTIONS configuration to the given user ids through the
    /// workspace manager and asserts the change was accepted.
    /// </summary>
    private async Task ShowAllTo(string userIds)
    {
        var result = await host.RunAsRoot("OBROVIK_APP_WORKSPACE_MANAGER_SET_COMPONENT_CONFIGURATION", new
        {
            Code = "OBROVIK_APP_COLLECTIONS_STUDIO",
            Type = "app",
            Configuration = new Dictionary<string, object> { [Prefix + "SHOW_ALL_RW_COLLECTIONS"] = userIds },
        });
        Assert.True(result.GetProperty("Success").GetBoolean(), result.ToString());
    }

    /// <summary>
    /// Reads the holidays collection's attribute names anew on each call.
    /// </summary>
    private async Task<List<string>> AttributeNames() =>
        [.. (await Ok("GET_COLLECTION_ATTRIBUTES", new { Collection = Holidays })).GetProperty("Data").EnumerateArray().Select(a => a.GetProperty("Name").GetString())];

    /// <summary>
    /// Runs the prefixed action as root, asserts success with the action and response in the
    /// message, and returns the full result.
    /// </summary>
    private async Task<JsonElement> Ok(string action, object data)
    {
        var result = await host.RunAsRoot(Prefix + action, data);
        Assert.True(result.GetProperty("Success").GetBoolean(), action + ": " + result);
        return result;
    }
}
