/*
 * Tests drive the authorization gate and the access manager plugin through the host fixture,
 * calling actions anonymously, as root, or with a signed-up user's cookie, and judging each JSON
 * result by its success or error code. The one way a non-root user gets through is WithGrantAsync.
 * It inserts subject, resource and action components and points the seeded RootUser policy at
 * them. It then runs the given checks and always puts the policy back to the root-only subject.
 * That policy is state shared by every test on the same host, so each grant must be undone before
 * other tests read or rely on the policies.
 */
using System.Text.Json;

namespace TalteRex.Tests.Authorization;

[Collection(HostCollection.Name)]
public class AuthorizationGateTests(HostFixture host)
{
    private const string Plugin = "OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER";
    private const string Provider = "OBROVIK_PROVIDER_AUTHORIZATION";
    /// <summary>
    /// Collection names are the plugin name plus a suffix, so this reads
    /// OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_COMPONENTS; the same prefix also begins every
    /// access manager action name used below.
    /// </summary>
    private const string Components = Plugin + "_COMPONENTS";
    private const string Policies = Plugin + "_POLICIES";
    // Seeded ids: the attribute types, the "Plugin Resource" component type and the "Root Only" subject.
    private const string SubjectType = "7d3bc24c-5968-4eed-8d47-fb494a6e1dc8";
    private const string ResourceType = "d9798177-95fb-4217-aa8f-2b86ab444bfe";
    private const string ActionType = "4bf740d6-eeae-4fff-b20b-0a9ceec017d6";
    private const string PluginResourceType = "1fa1139b-dc5e-4c34-b5c3-9bcaccf6d682";
    private const string RootOnlySubject = "2566fc73-d532-4aee-91fa-53d846ea5460";

    /// <summary>
    /// Folds both outcomes into one string: SuccessCode when Success is true, otherwise ErrorCode.
    /// A single Equal or NotEqual on the result then checks the outcome and its reason together,
    /// and NotEqual("UNAUTHORIZED_ACCESS") passes for any success and for every other error.
    /// </summary>
    private static string Code(JsonElement result) => result.GetProperty("Success").GetBoolean()
        ? result.GetProperty("SuccessCode").GetString()
        : result.GetProperty("ErrorCode").GetString();

    private static JsonElement Data(JsonElement result) => result.GetProperty("Data");

    /// <summary>
    /// Signs up anonymously and fails the test with the whole result text if signup is refused. It
    /// then logs in with the same email and password to obtain the session cookie, returning it
    /// with the new user's id read from Data.
    /// </summary>
    private async Task<(string Id, string Cookie)> SignupAsync(string name)
    {
        var signup = await host.RunAction("OBROVIK_PROVIDER_AUTHENTICATION_SIGNUP",
            new { Username = name, Email = name + "@example.com", Password = "Member#Pass123", Fullname = name });
        Assert.True(signup.GetProperty("Success").GetBoolean(), signup.ToString());
        return (Data(signup).GetProperty("Id").GetString(), await host.Login(name + "@example.com", "Member#Pass123"));
    }

    /// <summary>
    /// Builds a component whose Values field is itself a JSON string holding one condition, e.g.
    /// for the subject "authzrunner" it serializes
    /// [{"attribute":"Username","operator":"=","value":"authzrunner"}]. The @ prefix lets the
    /// keyword serve as the property name. The new record's id comes back as the string in Data.
    /// </summary>
    private static async Task<string> InsertComponentAsync(HostFixture host, string name, string attributeType, string componentType, string attribute, string value)
    {
        var record = new Dictionary<string, object>
        {
            ["Name"] = name,
            ["PolicyAttributeType"] = attributeType,
            ["Values"] = JsonSerializer.Serialize(new[] { new { attribute, @operator = "=", value } }),
        };
        // Subject and action components pass null here, so the PolicyComponentType key is left out
        // of the record rather than sent as null.
        if (componentType != null) record["PolicyComponentType"] = componentType;
        var inserted = await host.RunAsRoot(Plugin + "_INSERT_POLICY_RECORD", new { Collection = Components, Data = record });
        Assert.True(inserted.GetProperty("Success").GetBoolean(), inserted.ToString());
        return Data(inserted).GetString();
    }

    /// <summary>
    /// Overwrites subject, resource, action and conditions of an existing policy. Conditions
    /// default to "[]", an empty list kept as a string, and a caller may pass null to store none.
    /// </summary>
    private static Task<JsonElement> SetPolicyAsync(HostFixture host, string id, string subject, string resource, string action, string conditions = "[]")
        => host.RunAsRoot(Plugin + "_UPDATE_POLICY_RECORD", new { Collection = Policies, Id = id, Data = new { Subject = subject, Resource = resource, Action = action, Conditions = conditions } });

    /// <summary>
    /// Standalone holds no entitlement for new policies, so the grant narrows the seeded RootUser
    /// policy (updates are not capped) to let the user run the access manager, or every action,
    /// and puts it back.
    /// </summary>
    internal static async Task WithGrantAsync(HostFixture host, string username, Func<Task> checks, string conditions = "[]", bool everything = false)
    {
        // Reads the whole policies collection as root. Single throws unless exactly one policy is
        // named RootUser.
        var policies = await host.RunAsRoot(Plugin + "_GET_POLICY_DATA", new { Collection = Policies });
        string rootPolicy = Data(policies).GetProperty(Policies).GetProperty("collection").EnumerateArray()
            .Single(p => p.GetProperty("Name").GetString() == "RootUser").GetProperty("Id").GetString();
        // Components inserted here stay in the collection after the grant ends; only the policy is
        // restored.
        string subject = await InsertComponentAsync(host, username, SubjectType, null, "Username", username);
        // With everything set, resource and action are the wildcard "*" and no component is
        // inserted for them. Otherwise the resource matches the plugin-resource component named
        // for the access manager, and the action matches Execute = "true".
        string resource = everything ? "*" : await InsertComponentAsync(host, "Access manager", ResourceType, PluginResourceType, "ResourceName", Plugin);
        string action = everything ? "*" : await InsertComponentAsync(host, "Run", ActionType, null, "Execute", "true");
        // The update must succeed before the try block. If it fails, the assertion throws before
        // anything needs restoring.
        Assert.Equal("RECORDS_UPDATED", Code(await SetPolicyAsync(host, rootPolicy, subject, resource, action, conditions)));
        try
        {
            await checks();
        }
        finally
        {
            // Runs whether the checks pass or throw. It restores the root-only subject with
            // wildcard resource and action and the default "[]" conditions. If this assertion
            // itself fails, its exception replaces any one thrown by the checks.
            Assert.Equal("RECORDS_UPDATED", Code(await SetPolicyAsync(host, rootPolicy, RootOnlySubject, "*", "*")));
        }
    }

    [Fact]
    public async Task Gate_lets_a_public_action_through_without_login_and_refuses_a_protected_one()
    {
        // Called without a cookie; only a refusal by the gate fails this, so any other result code
        // passes.
        var open = await host.RunAction("OBROVIK_CORE_IS_INITIALIZED", new { });
        Assert.NotEqual("UNAUTHORIZED_ACCESS", Code(open));

        // The same anonymous call to an access manager action must be refused.
        var closed = await host.RunAction(Plugin + "_GET_POLICY_DATA", new { });
        Assert.Equal("UNAUTHORIZED_ACCESS", Code(closed));
    }

    [Fact]
    public async Task Root_passes_the_gate_and_holds_every_permission()
    {
        // Root's allowed actions come back keyed by "*", with "*" as the first entry of that list.
        var allowed = await host.RunAsRoot(Provider + "_GET_ALLOWED_ACTIONS", new { });
        Assert.Equal("*", Data(allowed).GetProperty("*")[0].GetString());

        // ResourceType goes as the number 1 here, whereas GET_RESOURCE_NAMES takes the string
        // "Plugin". The result maps each resource name to its permission flags.
        var plugins = await host.RunAsRoot(Provider + "_GET_AUTHORIZATION_BY_RESOURCE_TYPE", new { ResourceType = 1 });
        Assert.True(Data(plugins).GetProperty(Plugin).GetProperty("Execute").GetBoolean(), plugins.ToString());
    }

    [Fact]
    public async Task A_user_is_refused_what_no_policy_allows_and_runs_what_a_policy_grants()
    {
        var (_, cookie) = await SignupAsync("authzrunner");
        // Before any grant, the new user is refused the action the grant will open.
        Assert.Equal("UNAUTHORIZED_ACCESS", Code(await host.RunAction(Plugin + "_GET_RESOURCE_NAMES", new { ResourceType = "Plugin" }, cookie)));

        // Inside the grant the access manager action loads. A provider action is still refused,
        // because the resource component names only the access manager.
        await WithGrantAsync(host, "authzrunner", async () =>
        {
            Assert.Equal("DATA_LOADED", Code(await host.RunAction(Plugin + "_GET_RESOURCE_NAMES", new { ResourceType = "Plugin" }, cookie)));
            Assert.Equal("UNAUTHORIZED_ACCESS", Code(await host.RunAction(Provider + "_GET_ALLOWED_ACTIONS", new { }, cookie)));
        });
        // A granting policy stored with no conditions grants all the same.
        await WithGrantAsync(host, "authzrunner", async () =>
            Assert.Equal("DATA_LOADED", Code(await host.RunAction(Plugin + "_GET_RESOURCE_NAMES", new { ResourceType = "Plugin" }, cookie))), conditions: null);
    }

    [Fact]
    public async Task Allowed_actions_and_instance_access_of_a_user_follow_the_policies()
    {
        // Only the id is kept; every call in this test runs as root.
        var (userId, _) = await SignupAsync("authzlister");
        // An empty Guid names no user with any policy, so the result object has no properties at
        // all.
        var none = await host.RunAsRoot(Provider + "_GET_ALLOWED_ACTIONS_FOR_USER", new { UserId = Guid.Empty });
        Assert.Empty(Data(none).EnumerateObject());

        await WithGrantAsync(host, "authzlister", async () =>
        {
            // Both id and username are sent; the subject component the grant inserts matches on
            // Username.
            var allowed = await host.RunAsRoot(Provider + "_GET_ALLOWED_ACTIONS_FOR_USER", new { UserId = userId, Username = "authzlister" });
            // Allowed action names are grouped under their plugin's name. The grant puts access
            // manager actions in the list and adds no entry for the provider.
            Assert.Contains(Data(allowed).GetProperty(Plugin).EnumerateArray(), a => a.GetString() == Plugin + "_GET_POLICY_DATA");
            Assert.False(Data(allowed).TryGetProperty(Provider, out _));

            // Instance access is answered by result code rather than a flag: DATA_LOADED when the
            // policy allows the action, UNAUTHORIZED_ACCESS when it does not.
            Assert.Equal("DATA_LOADED", Code(await host.RunAsRoot(Provider + "_HAS_INSTANCE_ACCESS", new { UserId = userId, ActionName = Plugin + "_GET_POLICY_DATA" })));
            Assert.Equal("UNAUTHORIZED_ACCESS", Code(await host.RunAsRoot(Provider + "_HAS_INSTANCE_ACCESS", new { UserId = userId, ActionName = Provider + "_GET_ALLOWED_ACTIONS" })));
        });
    }

    [Fact]
    public async Task Policy_records_are_inserted_updated_read_and_deleted_while_new_policies_stay_capped()
    {
        // Even root is refused a new policy, while the updates in WithGrantAsync go through;
        // grants therefore reuse the seeded policy.
        var capped = await host.RunAsRoot(Plugin + "_INSERT_POLICY_RECORD", new { Collection = Policies, Data = new { Name = "Extra", Subject = "*", Resource = "*", Action = "*" } });
        Assert.Equal("ENTITLEMENT_INSUFICENT", Code(capped));
        // A collection outside the plugin's own is refused by name before its data is looked at.
        Assert.Equal("INVALID_POLICY_COLLECTION_NAME", Code(await host.RunAsRoot(Plugin + "_INSERT_POLICY_RECORD", new { Collection = "OBROVIK_CORE_CONFIGS", Data = new { } })));

        // The component is created, updated, read back and deleted within this test, so it does
        // not outlive the test.
        string id = await InsertComponentAsync(host, "Crud subject", SubjectType, null, "Email", "crud@example.com");
        var update = await host.RunAsRoot(Plugin + "_UPDATE_POLICY_RECORD", new { Collection = Components, Id = id, Data = new { Description = "changed" } });
        Assert.Equal("RECORDS_UPDATED", Code(update));
        var read = await host.RunAsRoot(Plugin + "_GET_POLICY_DATA", new { Collection = Components });
        Assert.Contains(Data(read).GetProperty(Components).GetProperty("collection").EnumerateArray(),
            c => c.GetProperty("Id").GetString() == id && c.GetProperty("Description").GetString() == "changed");

        Assert.Equal("RECORDS_DELETED", Code(await host.RunAsRoot(Plugin + "_DELETE_POLICY_RECORD", new { Collection = Components, Id = id })));
    }

    [Fact]
    public async Task Collections_attributes_records_and_resources_are_listed()
    {
        Assert.Contains(Data(await host.RunAsRoot(Plugin + "_GET_COLLECTIONS_LIST", new { })).EnumerateArray(), c => c.GetString() == Policies);
        Assert.Contains(Data(await host.RunAsRoot(Plugin + "_GET_COLLECTION_ATTRIBUTES", new { Collection = Policies })).EnumerateArray(), a => a.GetProperty("Name").GetString() == "Subject");
        var types = Data(await host.RunAsRoot(Plugin + "_GET_COLLECTION_RECORDS", new { Collection = Plugin + "_ATTRIBUTE_TYPES" }));
        // Order sorts the names, so the check holds whatever order the records come in and
        // requires exactly these three types.
        Assert.Equal(new[] { "Action", "Resource", "Subject" }, types.EnumerateArray().Select(t => t.GetProperty("Name").GetString()).Order());
        Assert.Contains(Data(await host.RunAsRoot(Plugin + "_GET_RESOURCE_NAMES", new { ResourceType = "Plugin" })).EnumerateArray(), r => r.GetProperty("Code").GetString() == Plugin);
    }

    [Fact]
    public async Task Organization_admin_subject_names_every_admin_role()
    {
        // The sync answers with an array of role ids.
        var synced = await host.RunAsRoot(Plugin + "_SYNC_ORGANIZATION_ADMIN_SUBJECT", new { });
        Assert.Equal("DATA_LOADED", Code(synced));
        var components = await host.RunAsRoot(Plugin + "_GET_POLICY_DATA", new { Collection = Components });
        string values = Data(components).GetProperty(Components).GetProperty("collection").EnumerateArray()
            .Single(c => c.GetProperty("Name").GetString() == "Organization Admin").GetProperty("Values").GetString();
        // NotEmpty keeps the following Assert.All from passing on an empty array.
        Assert.NotEmpty(Data(synced).EnumerateArray());
        // Contains with two strings is a substring test: each synced id must appear somewhere in
        // the component's Values JSON text.
        Assert.All(Data(synced).EnumerateArray(), id => Assert.Contains(id.GetString(), values));
    }
}
