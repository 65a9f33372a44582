/*
 * Integration tests that drive the database provider's actions through the shared host as root and
 * check both the JSON replies and the PostgreSQL state behind them. Run adds the action prefix and
 * Code reduces each reply to one short code for assertions. Scalar reads or writes the database
 * directly, outside the provider. Most tests create their own collection under a random name with
 * CreateBooks, because the host and its database carry state from one test to the next.
 */
using System.Text.Json;
using Npgsql;

namespace TalteRex.Tests.Database;

/// <summary>
/// xUnit gives every class in this collection the same HostFixture and does not run them in
/// parallel, so anything a test leaves behind is seen by later tests.
/// </summary>
[Collection(HostCollection.Name)]
public class DatabaseProviderTests(HostFixture host)
{
    /// <summary>
    /// Run joins this prefix to short action names such as "GET_RECORDS". The isolation-setting
    /// calls use a name without "_ACTION_", so they call host.RunAsRoot directly.
    /// </summary>
    private const string Action = "OBROVIK_PROVIDER_DATABASE_ACTION_";

    /// <summary>The success code, or the error's message key without the provider prefix.</summary>
    private static string Code(JsonElement result) => result.GetProperty("Success").GetBoolean()
        ? result.GetProperty("SuccessCode").GetString()
        : result.GetProperty("Message").GetString().Replace("OBROVIK_PROVIDER_DATABASE_", "");

    /// <summary>
    /// Every call goes through the host as root. So the refusals asserted below come from the
    /// provider's own rules, not from a lack of caller rights.
    /// </summary>
    private Task<JsonElement> Run(string action, object data) => host.RunAsRoot(Action + action, data);

    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens, and the first 8 are kept. "Books" therefore
    /// becomes a 13-character name that is unlikely to repeat between runs.
    /// </summary>
    private static string NewName(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    /// <summary>A registered collection in the default binding, with a few typed attributes and the audit ones.</summary>
    private async Task<string> CreateBooks(string userAccess = null, string name = null)
    {
        // A caller-supplied name lets a test recreate a collection it has just deleted.
        name ??= NewName("Books");
        // The same definition object is sent twice. The first call builds the table, and the
        // second writes the registry row that lists and user access read.
        var definition = new
        {
            Name = name,
            Binding = "default",
            Attributes = new object[]
            {
                new { Name = "Title", Datatype = "ShortText", IsRequired = true },
                new { Name = "SubTitle", Datatype = "ShortText" },
                new { Name = "Pages", Datatype = "Integer" },
                new { Name = "Meta", Datatype = "Json" },
                new { Name = "CreatedOn", Datatype = "DateTime" },
                new { Name = "CreatedBy", Datatype = "UniqueIdentifier" },
                new { Name = "LastUpdatedOn", Datatype = "DateTime" },
            },
            Information = new { Label = "Books", UserAccess = userAccess },
        };
        // Both steps reply COLLECTION_CREATED. If either fails, the test stops here instead of
        // failing later on a missing table.
        Assert.Equal("COLLECTION_CREATED", Code(await Run("CREATE_COLLECTION_USING_DEFINITION_FILE_OBJECT", new { CollectionDefinition = definition })));
        Assert.Equal("COLLECTION_CREATED", Code(await Run("INSERT_COLLECTION_INFORMATION", new { CollectionDefinition = definition })));
        return name;
    }

    /// <summary>
    /// Opens a fresh connection for each query and returns the first column of the first row. SQL
    /// NULL comes back as DBNull.Value, which the deletion test relies on. It is also used for a
    /// plain INSERT, whose result is ignored.
    /// </summary>
    private async Task<object> Scalar(string sql)
    {
        await using var connection = new NpgsqlConnection(host.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        return await command.ExecuteScalarAsync();
    }

    [Fact]
    public async Task Install_creates_the_schemas_pgcrypto_the_registry_and_the_two_system_bindings()
    {
        // The cast to regnamespace and then text turns the extension's schema OID into its name.
        Assert.Equal("extensions", await Scalar("SELECT extnamespace::regnamespace::text FROM pg_extension WHERE extname = 'pgcrypto'"));
        // count(*) is bigint in PostgreSQL, so Npgsql returns a long and the expected value must
        // be 1L.
        Assert.Equal(1L, await Scalar("SELECT count(*) FROM system.\"OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION\" WHERE \"Collection\" = 'OBROVIK_PROVIDER_DATABASE_BINDINGS'"));
        Assert.Equal(1L, await Scalar("SELECT count(*) FROM system.\"OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION\" WHERE \"Collection\" = 'OBROVIK_PROVIDER_DATABASE_SETTINGS'"));

        var bindings = await Run("LIST_BINDINGS", new { });
        Assert.Equal("BINDINGS_LOADED", Code(bindings));
        // Bindings are matched by SchemaName, so both system bindings must appear as schemas.
        var names = bindings.GetProperty("Data").EnumerateArray().Select(b => b.GetProperty("SchemaName").GetString()).ToList();
        Assert.Contains("system", names);
        Assert.Contains("default", names);
    }

    [Fact]
    public async Task Collections_are_created_from_a_definition_listed_and_deleted_and_an_unknown_one_is_not_found()
    {
        string name = await CreateBooks();
        await Run("INSERT_RECORD", new { Collection = name, Binding = "default", Data = new { Title = "Dune" } });
        // One insert is made first so that the later check can show the recreated table no longer
        // returns it.
        Assert.Single((await Run("GET_RECORDS", new { Collection = name, Binding = "default" })).GetProperty("Data").EnumerateArray());

        var list = await Run("GET_COLLECTIONS_LIST", new { });
        Assert.Contains(name, list.GetProperty("Data").EnumerateArray().Select(c => c.GetString()));

        Assert.Equal("COLLECTION_DELETED", Code(await Run("DELETE_COLLECTION", new { Collection = name })));
        // to_regclass yields NULL for a table that no longer exists, and Scalar returns that as
        // DBNull.Value.
        Assert.Equal(DBNull.Value, await Scalar($"SELECT to_regclass('\"default\".\"{name}\"')::text"));
        // The registry row goes along with the table.
        Assert.Equal(0L, await Scalar($"SELECT count(*) FROM system.\"OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION\" WHERE \"Collection\" = '{name}'"));
        // Created again under the same name, the collection reads empty: the dropped rows are not served from the cache.
        await CreateBooks(name: name);
        Assert.Empty((await Run("GET_RECORDS", new { Collection = name, Binding = "default" })).GetProperty("Data").EnumerateArray());
        // An unknown name gets a distinct code rather than a success with nothing deleted.
        Assert.Equal("COLLECTION_NOT_FOUND", Code(await Run("DELETE_COLLECTION", new { Collection = "NoSuchCollection" })));
    }

    [Fact]
    public async Task Attributes_are_listed_added_and_deleted_but_an_audit_attribute_stays()
    {
        string name = await CreateBooks();

        Assert.Equal("ATTRIBUTES_ADDED", Code(await Run("ADD_ATTRIBUTE", new { Collection = name, AttributeInfo = new { Name = "Isbn", Datatype = "ShortText" } })));
        var attributes = await Run("GET_COLLECTION_ATTRIBUTES", new { Collection = name });
        var isbn = attributes.GetProperty("Data").EnumerateArray().Single(a => a.GetProperty("Name").GetString() == "Isbn");
        Assert.Equal("ShortText", isbn.GetProperty("Datatype").GetString());

        Assert.Equal("ATTRIBUTE_DELETED", Code(await Run("DELETE_ATTRIBUTE", new { Collection = name, Attribute = "Isbn" })));
        // CreatedOn was declared like any other attribute, but the provider refuses to drop it.
        Assert.Equal("CANNOT_DELETE_DEFAULT_ATTRIBUTE", Code(await Run("DELETE_ATTRIBUTE", new { Collection = name, Attribute = "CreatedOn" })));
        Assert.DoesNotContain(
            (await Run("GET_COLLECTION_ATTRIBUTES", new { Collection = name })).GetProperty("Data").EnumerateArray(),
            a => a.GetProperty("Name").GetString() == "Isbn");
    }

    [Fact]
    public async Task Records_are_inserted_read_with_conditions_and_pages_counted_updated_and_deleted()
    {
        string name = await CreateBooks();
        var inserted = await Run("INSERT_RECORD", new { Collection = name, Binding = "default", Data = new { Title = "Dune", SubTitle = "Arrakis", Pages = 412, Meta = new { Lang = "en" } } });
        Assert.Equal("RECORDS_INSERTED", Code(inserted));
        // On a single insert, Data is the new record's id as a string.
        string dune = inserted.GetProperty("Data").GetString();
        var many = await Run("INSERT_MULTIPLE_RECORDS", new
        {
            Collection = name, Binding = "default",
            Data = new[] { new { Title = "Emma", Pages = 300 }, new { Title = "Ulysses", Pages = 730 }, new { Title = "Beowulf", Pages = 90 } },
        });
        var ids = many.GetProperty("Data").EnumerateArray().Select(i => i.GetString()).ToList();
        Assert.Equal(3, ids.Count);

        // Ordered by Title, the four records are Beowulf, Dune, Emma, Ulysses. With three per
        // page, page 2 holds only Ulysses.
        var page = await Run("GET_RECORDS", new { Collection = name, Binding = "default", SelectSettings = new { PageSize = 3, Page = 2, OrderBy = "Title" } });
        Assert.Equal(new[] { "Ulysses" }, page.GetProperty("Data").EnumerateArray().Select(r => r.GetProperty("Title").GetString()));
        // Total counts every matching record (4), not just the one on this page.
        Assert.Equal(4, page.GetProperty("Meta").GetProperty("Pagination").GetProperty("Total").GetInt32());
        var sorted = await Run("GET_RECORDS", new { Collection = name, Binding = "default", SelectSettings = new { OrderDescendingBy = "Pages" } });
        // Pages descending: 730, 412, 300, 90.
        Assert.Equal(new[] { "Ulysses", "Dune", "Emma", "Beowulf" }, sorted.GetProperty("Data").EnumerateArray().Select(r => r.GetProperty("Title").GetString()));
        // With condition 2 and the value 350, exactly the 412- and 730-page books must come back.
        // No order is requested, so the titles are sorted before comparing.
        var longOnes = await Run("GET_RECORDS", new { Collection = name, Binding = "default", Parameters = new[] { new { Name = "Pages", Value = 350, Condition = 2 } } });
        Assert.Equal(new[] { "Dune", "Ulysses" }, longOnes.GetProperty("Data").EnumerateArray().Select(r => r.GetProperty("Title").GetString()).Order());
        var count = await Run("GET_COUNT_BY_CONDITIONS", new { Collection = name, Binding = "default", Parameters = new[] { new { Name = "Pages", Value = 350, Condition = 1 } } });
        // With condition 1 and the same value, two records are counted.
        Assert.Equal(2, count.GetProperty("Data").GetInt32());
        // A condition name inside an earlier one (Title in SubTitle) still binds its own value.
        var nested = new[] { new { Name = "SubTitle", Value = "Arrakis", Condition = 0 }, new { Name = "Title", Value = "Dune", Condition = 0 } };
        Assert.Single((await Run("GET_RECORDS", new { Collection = name, Binding = "default", Parameters = nested })).GetProperty("Data").EnumerateArray());
        Assert.Equal(1, (await Run("GET_COUNT_BY_CONDITIONS", new { Collection = name, Binding = "default", Parameters = nested })).GetProperty("Data").GetInt32());

        Assert.Equal("RECORDS_UPDATED", Code(await Run("UPDATE_RECORD_BY_ID", new { Collection = name, Binding = "default", Id = dune, Data = new { Pages = 500 } })));
        Assert.Equal("RECORDS_UPDATED", Code(await Run("UPDATE_RECORDS_BY_CONDITIONS", new { Collection = name, Binding = "default", Data = new { Pages = 1 }, Parameters = new[] { new { Name = "Title", Value = "Emma", Condition = 0 } } })));
        // When no row matches, the reply is an update failure rather than a success that touched
        // nothing.
        Assert.Equal("RECORDS_UPDATION_FAILED", Code(await Run("UPDATE_RECORDS_BY_CONDITIONS", new { Collection = name, Binding = "default", Data = new { Pages = 2 }, Parameters = new[] { new { Name = "Title", Value = "Nobody", Condition = 0 } } })));
        var byId = await Run("GET_RECORD_BY_ID", new { Collection = name, Binding = "default", Id = dune });
        Assert.Equal(500, byId.GetProperty("Data").GetProperty("Pages").GetInt32());
        // The expected value is a boxed int, not a long, so the Integer attribute must be read
        // back from PostgreSQL as a 32-bit value.
        Assert.Equal(1, await Scalar($"SELECT \"Pages\" FROM \"default\".\"{name}\" WHERE \"Title\" = 'Emma'"));

        Assert.Equal("RECORDS_DELETED", Code(await Run("DELETE_RECORD_BY_ID", new { Collection = name, Binding = "default", Id = dune })));
        // An id that is not a UUID surfaces as the generic error, not as not-found.
        Assert.Equal("GENERIC", Code(await Run("DELETE_RECORD_BY_ID", new { Collection = name, Binding = "default", Id = "not-an-id" })));
        // This deletes the first two bulk ids (Emma and Ulysses), leaving Beowulf for the
        // condition delete.
        Assert.Equal("RECORDS_DELETED", Code(await Run("DELETE_RECORDS_BY_IDS", new { Collection = name, Binding = "default", Ids = ids.Take(2) })));
        Assert.Equal("RECORDS_DELETED", Code(await Run("DELETE_RECORDS_BY_CONDITIONS", new { Collection = name, Binding = "default", Parameters = new[] { new { Name = "Title", Value = "Beowulf", Condition = 0 } } })));
        // All four inserted records are gone.
        Assert.Equal(0L, await Scalar($"SELECT count(*) FROM \"default\".\"{name}\""));
    }

    [Fact]
    public async Task A_direct_caller_may_not_read_the_system_binding()
    {
        // Root is refused too, so the refusal depends on the binding and not on the caller's
        // rights.
        var system = await Run("GET_RECORDS", new { Collection = "OBROVIK_PROVIDER_DATABASE_BINDINGS", Binding = "system" });

        Assert.Equal("NOT_AUTHORIZED", Code(system));
        Assert.Contains("system schema", system.GetProperty("AdditionalErrorInformation").GetString());
    }

    [Fact]
    public async Task Bindings_are_refused_without_a_granted_limit_and_for_a_reserved_name()
    {
        // No binding limit has been granted, so even a fresh unique name is refused.
        var created = await Run("CREATE_BINDING", new { Name = NewName("archive") });
        Assert.Equal("ENTITLEMENT_INSUFICENT", Code(created));
        // "Default" differs from the existing default binding only in case, yet it is still
        // rejected as invalid data.
        Assert.Equal("DATA_NOT_VALID", Code(await Run("CREATE_BINDING", new { Name = "Default" })));
    }

    [Fact]
    public async Task User_records_are_refused_while_user_access_is_none_and_hold_only_the_callers_rows()
    {
        string closed = await CreateBooks();
        // No UserAccess was given in the definition, so user-record reads are refused outright.
        Assert.Equal("NOT_AUTHORIZED", Code(await Run("GET_USER_RECORDS", new { Collection = closed })));

        string open = await CreateBooks("ReadWrite");
        var mine = await Run("INSERT_RECORD", new { Collection = open, Binding = "default", Data = new { Title = "Mine" } });
        // Written directly with a NULL CreatedBy, this row belongs to no caller and must not show
        // up among the caller's records.
        await Scalar($"INSERT INTO \"default\".\"{open}\" (\"Id\", \"Title\", \"CreatedOn\", \"CreatedBy\") VALUES (gen_random_uuid(), 'Theirs', now(), NULL)");

        var records = await Run("GET_USER_RECORDS", new { Collection = open });
        Assert.Equal(new[] { "Mine" }, records.GetProperty("Data").EnumerateArray().Select(r => r.GetProperty("Title").GetString()));
        var one = await Run("GET_USER_RECORD_BY_ID", new { Collection = open, Id = mine.GetProperty("Data").GetString() });
        Assert.Equal("Mine", one.GetProperty("Data").GetProperty("Title").GetString());
    }

    [Fact]
    public async Task Isolation_switched_on_in_the_workspace_goes_on_to_the_collection_checks()
    {
        const string key = "OBROVIK_PROVIDER_DATABASE_ORGANIZATION_ISOLATION";
        string name = await CreateBooks();
        // This switches the workspace setting on for the shared host. The finally block switches
        // it back so later tests see it off.
        await host.Configure("OBROVIK_PROVIDER_DATABASE", "provider", key, true);
        try
        {
            var enable = await Run("ENABLE_ORGANIZATION_ISOLATION", new { Collection = name });
            // Getting past the setting check to the missing-column error shows that the workspace
            // setting reached the collection checks.
            Assert.Equal("ATTRIBUTE_NOT_FOUND", Code(enable));
            Assert.Contains("has no Organization column", enable.GetProperty("AdditionalErrorInformation").GetString());
        }
        finally
        {
            await host.Configure("OBROVIK_PROVIDER_DATABASE", "provider", key, false);
        }
    }

    [Fact]
    public async Task Isolation_is_reported_refused_while_switched_off_declared_and_ownership_is_reported()
    {
        string name = await CreateBooks();

        var state = await Run("GET_ORGANIZATION_ISOLATION", new { Collection = name });
        // Isolation starts disabled on a new collection.
        Assert.False(state.GetProperty("Data").GetProperty("Enabled").GetBoolean());
        var enable = await Run("ENABLE_ORGANIZATION_ISOLATION", new { Collection = name });
        Assert.Contains("switched off", enable.GetProperty("AdditionalErrorInformation").GetString());
        // Disabling while the setting is off still reports success.
        Assert.True((await Run("DISABLE_ORGANIZATION_ISOLATION", new { Collection = name })).GetProperty("Success").GetBoolean());
        // Setting isolation to None without an IsolationReason is rejected as an invalid
        // definition. The next call adds a reason and passes.
        Assert.Equal("COLLECTION_DEFINITION_NOT_VALID", Code(await host.RunAsRoot("OBROVIK_PROVIDER_DATABASE_SET_COLLECTION_ISOLATION", new { Collection = name, Isolation = "None" })));
        Assert.True((await host.RunAsRoot("OBROVIK_PROVIDER_DATABASE_SET_COLLECTION_ISOLATION", new { Collection = name, Isolation = "None", IsolationReason = "shared catalogue" })).GetProperty("Success").GetBoolean());
        // The choice is stored in the registry's Isolation column.
        Assert.Equal("None", await Scalar($"SELECT \"Isolation\" FROM system.\"OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION\" WHERE \"Collection\" = '{name}'"));

        var report = await Run("GET_ISOLATION_REPORT", new { });
        Assert.Contains(name, report.GetProperty("Data").GetProperty("Collections").EnumerateArray().Select(c => c.GetProperty("Collection").GetString()));
        var ownership = await Run("GET_OWNERSHIP_REPORT", new { });
        // The ownership report's mode is "log" on this host.
        Assert.Equal("log", ownership.GetProperty("Data").GetProperty("Mode").GetString());
    }
}
