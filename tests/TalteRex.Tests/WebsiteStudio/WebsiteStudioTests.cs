/*
 * Tests Website Studio on its own host and database. The fixture loads the studio app with the LLM
 * provider and its Dorravel plugin, and points the plugin's API URL at the address the base
 * fixture passes in as stubUrl. Admin actions run as root through Expect, which asserts success,
 * while Visitor posts straight to core/RunAction on the host's client as a site visitor would.
 * Page, theme and navbar content is a JSON string of blocks built by Blocks. The tests cover theme
 * rendering and sanitizing, theme copies, page drafts and versions, branding, tracking tags,
 * per-user records, admin collection access, the assistant and the splash screen.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Npgsql;

namespace TalteRex.Tests.WebsiteStudio;

/// <summary>Website Studio with the LLM provider and its Dorravel plugin, whose service is the stand-in.</summary>
public sealed class WebsiteStudioFixture : InstanceApiHostFixture
{
    /// <summary>
    /// A separate database keeps this class's themes, pages and branding apart; SetCreator also
    /// opens it directly by this name.
    /// </summary>
    public const string Database = "talterex_tests_website_studio";

    protected override string DatabaseName => Database;

    /// <summary>
    /// Components the host loads; the assistant test depends on the LLM provider and its plugin
    /// being present.
    /// </summary>
    protected override string[] Components =>
        ["apps/OBROVIK_APP_WEBSITE_STUDIO", "providers/OBROVIK_PROVIDER_LLM", "plugins/OBROVIK_PLUGIN_LLM_DORRAVEL"];

    /// <summary>
    /// The Dorravel plugin calls the service at stubUrl, so ASK_AI answers come from it.
    /// </summary>
    protected override Dictionary<string, string> HostEnvironment(string stubUrl) =>
        new() { ["OBROVIK_PLUGIN_LLM_DORRAVEL_API_URL"] = stubUrl };
}

public class WebsiteStudioTests(WebsiteStudioFixture host) : IClassFixture<WebsiteStudioFixture>
{
    private const string App = "OBROVIK_APP_WEBSITE_STUDIO_";
    /// <summary>
    /// The page collection's name serves as the Collection argument of record actions and as the
    /// table name in SetCreator.
    /// </summary>
    private const string Pages = App + "PAGES";

    [Fact]
    public async Task A_published_theme_serves_its_pages_to_visitors_as_sanitized_html()
    {
        // Applies a theme with two pages. The home heading holds a script tag, and its block style
        // has a quoted CSS url. The routed product page fills {{route.slug}} in its heading from
        // the {slug} path segment. The applied theme comes back live.
        var theme = await ApplyTheme("aurora", "Aurora", new[]
        {
            new { Key = "home", Role = "home", Route = (string)null, Content = Blocks(
                new { id = "h", type = "Heading", data = new { Level = "h1", Html = "Hello <script>alert(1)</script><b>world</b>" }, style = new { bg = "url(\"/media/sky.png\")" } },
                new { id = "p", type = "Paragraph", data = new { Html = "<p style=\"color:red;background:url(javascript:x)\" onclick=\"x()\">Text</p>" } }) },
            new { Key = "product", Role = (string)null, Route = "/products/{slug}", Content = Blocks(new { id = "t", type = "Heading", data = new { Html = "Product {{route.slug}}" } }) },
        });
        Assert.True(theme.GetProperty("IsLive").GetBoolean());

        var (status, html) = await Render("/");
        Assert.Equal(200, status);
        // The navbar paragraph from ApplyTheme renders in the header with {{site.name}} filled in.
        // The pattern forbids < and { in the name, so an unfilled placeholder fails the match.
        Assert.Matches("<header><div><div>Menu of [^<{]+</div></div></header>", html);
        // The block style becomes an inline style on a wrapping div, with quotes encoded as &quot;
        // and padding 12px 0px 12px added. The script element and its text are dropped, while <b>
        // stays.
        Assert.Contains("<div style=\"background:url(&quot;/media/sky.png&quot;);padding:12px 0px 12px\"><h1>Hello <b>world</b></h1></div>", html);
        Assert.DoesNotContain("alert(1)", html);
        Assert.DoesNotContain("onclick", html);
        // Inline styles are filtered declaration by declaration. color:red stays, while the
        // url(javascript:x) background is removed and listed in an HTML comment. The onclick
        // attribute is removed as well.
        Assert.Contains("<p style=\"color:red;\">Text</p>", html);
        Assert.Contains("<!-- ws-cleanup removed 1:\n  background:url(javascript:x)", html);

        // A heading block with no Level renders as h2, and /products/blue-shoe sets slug to
        // blue-shoe; a path matching no page or route gives status 404.
        Assert.Contains("<h2>Product blue-shoe</h2>", (await Render("/products/blue-shoe")).Html);
        Assert.Equal(404, (await Render("/nowhere")).Status);

        // GET_SITE_PAGE resolves a path without rendering it, returning the route parameters and
        // the live theme's code.
        var page = Data(await Visitor(App + "GET_SITE_PAGE", new { Path = "/products/red" }));
        Assert.Equal("red", page.GetProperty("Params").GetProperty("slug").GetString());
        Assert.Equal("aurora", page.GetProperty("Theme").GetProperty("Code").GetString());
    }

    [Fact]
    public async Task Theme_values_and_content_are_saved_and_a_copy_replaces_the_live_theme_until_deleted()
    {
        // Applies a theme with an empty home page; its ThemeId and the home page's Id drive every
        // later call.
        var theme = await ApplyTheme("ember", "Ember", new[] { new { Key = "home", Role = "home", Route = (string)null, Content = Blocks() } });
        string id = theme.GetProperty("ThemeId").GetString(), home = theme.GetProperty("Pages")[0].GetProperty("Id").GetString();

        // Here a page's Content goes as a parsed JSON element while Navbar goes as a block string,
        // and both the saved body and the new menu then reach the live render.
        await Expect(App + "SAVE_THEME_CONTENT", new { ThemeId = id, Pages = new[] { new { Id = home, Content = JsonDocument.Parse(Blocks(new { id = "p", type = "Paragraph", data = new { Html = "Saved body" } })).RootElement } }, Navbar = Blocks(new { id = "n", type = "Paragraph", data = new { Html = "New menu" } }) });
        await Expect(App + "SAVE_THEME_VALUES", new { ThemeId = id, Values = new { accent = "#00ff00" } });
        string body = (await Render("/")).Html;
        Assert.Contains("Saved body", body);
        Assert.Contains("New menu", body);
        // The preview carries the page role, the saved accent value and the saved navbar.
        var preview = Data(await Expect(App + "GET_THEME_FOR_PREVIEW", new { ThemeId = id }));
        Assert.Equal("home", preview.GetProperty("Pages")[0].GetProperty("Role").GetString());
        Assert.Equal("#00ff00", preview.GetProperty("Values").GetProperty("accent").GetString());
        Assert.Contains("New menu", preview.GetProperty("Navbar").GetString());

        // Duplicating theme ember yields code ember~2, a separate theme with its own id that is
        // renamed and published on its own.
        var copy = Data(await Expect(App + "DUPLICATE_THEME", new { ThemeId = id }));
        Assert.Equal("ember~2", copy.GetProperty("Code").GetString());
        string copyId = copy.GetProperty("ThemeId").GetString();
        await Expect(App + "RENAME_THEME", new { ThemeId = copyId, Name = "Ember night" });
        // Publishing the copy makes it the one active theme, and the original theme's home page is
        // then a draft.
        await Expect(App + "PUBLISH_THEME", new { ThemeId = copyId });
        var themes = Data(await Expect(App + "GET_SITE_THEME", new { })).GetProperty("Themes").EnumerateArray().ToList();
        Assert.Equal("Ember night", themes.Single(t => t.GetProperty("IsActive").GetBoolean()).GetProperty("Name").GetString());
        Assert.True(IsDraft(await Page(home)));

        // A live theme can't be deleted. After unpublishing, the delete succeeds with a Pages
        // count of 1, and the id is then unknown to PUBLISH_THEME.
        Assert.Equal("OBROVIK_APP_WEBSITE_STUDIO_THEME_IS_LIVE", Code(await host.RunAsRoot(App + "DELETE_THEME", new { ThemeId = copyId })));
        await Expect(App + "UNPUBLISH_THEME", new { ThemeId = copyId });
        Assert.Equal(1, Data(await Expect(App + "DELETE_THEME", new { ThemeId = copyId })).GetProperty("Pages").GetInt32());
        Assert.Equal("OBROVIK_APP_WEBSITE_STUDIO_THEME_NOT_FOUND", Code(await host.RunAsRoot(App + "PUBLISH_THEME", new { ThemeId = copyId })));
    }

    [Fact]
    public async Task Edits_of_a_published_page_stay_off_the_site_until_published_and_versions_restore_them()
    {
        // A random slug gives this page its own path.
        string slug = "story-" + Guid.NewGuid().ToString("N")[..6];
        // The page is inserted as published with heading First, and the following update changes
        // only its content.
        string id = Data(await Expect(App + "INSERT_RECORD", new { Collection = Pages, Data = new { Name = "Story", Slug = slug, Content = Blocks(Heading("First")), IsDraft = false } })).GetString();
        await Expect(App + "UPDATE_RECORD", new { Collection = Pages, Id = id, Data = new { Content = Blocks(Heading("Second")) } });

        // After a content-only update the page has unpublished changes. Visitors still get First,
        // while RENDER_PAGE_PREVIEW shows Second and adds a robots noindex meta tag.
        var versions = Data(await Expect(App + "GET_PAGE_VERSIONS", new { PageId = id }));
        Assert.True(versions.GetProperty("HasUnpublishedChanges").GetBoolean());
        Assert.Contains("First", (await Render("/" + slug)).Html);
        var preview = Data(await Expect(App + "RENDER_PAGE_PREVIEW", new { PageId = id }));
        Assert.Contains("Second", preview.GetProperty("Html").GetString());
        Assert.Contains("<meta name=\"robots\" content=\"noindex\"/>", preview.GetProperty("Html").GetString());

        // Setting IsDraft false publishes the pending content. There are then two versions, and
        // the one not live holds First.
        await Expect(App + "UPDATE_RECORD", new { Collection = Pages, Id = id, Data = new { IsDraft = false } });
        Assert.Contains("Second", (await Render("/" + slug)).Html);
        var list = Data(await Expect(App + "GET_PAGE_VERSIONS", new { PageId = id })).GetProperty("Versions").EnumerateArray().ToList();
        Assert.Equal(2, list.Count);
        string first = list.Single(v => !v.GetProperty("IsLive").GetBoolean()).GetProperty("Id").GetString();

        // Restoring without Publish puts First into the page record only. DISCARD_PAGE_CHANGES
        // returns the record to the live content Second, and restoring with Publish true makes
        // First live again.
        await Expect(App + "RESTORE_PAGE_VERSION", new { VersionId = first });
        Assert.Contains("First", (await Page(id)).GetProperty("Content").GetString());
        await Expect(App + "DISCARD_PAGE_CHANGES", new { PageId = id });
        Assert.Contains("Second", (await Page(id)).GetProperty("Content").GetString());
        await Expect(App + "RESTORE_PAGE_VERSION", new { VersionId = first, Publish = true });
        Assert.Contains("First", (await Render("/" + slug)).Html);
        // A malformed page id such as abc is answered with PAGE_NOT_FOUND.
        Assert.Equal("OBROVIK_APP_WEBSITE_STUDIO_PAGE_NOT_FOUND", Code(await host.RunAsRoot(App + "GET_PAGE_VERSIONS", new { PageId = "abc" })));
    }

    [Fact]
    public async Task Branding_is_cleaned_drawn_into_the_home_page_and_can_send_guests_to_sign_in()
    {
        await ApplyTheme("brand", "Brand", new[] { new { Key = "home", Role = "home", Route = (string)null, Content = Blocks(Heading("Shop")) } });
        var saved = Data(await Expect(App + "SAVE_BRANDING", new { Values = new { Name = "Acme", Instagram = "@acme", X = "not a handle!", Accent = "red", LogoUrl = "/media/logo.png", Bogus = "x" } }));
        Assert.Equal("https://instagram.com/acme", saved.GetProperty("Instagram").GetString());
        foreach (string dropped in new[] { "X", "Accent", "Bogus" }) Assert.False(saved.TryGetProperty(dropped, out _));
        Assert.True(Data(await Expect(App + "GET_BRANDING", new { })).GetProperty("Saved").GetBoolean());

        string html = (await Render("/")).Html;
        // The rendered home page holds the name, the site URL, the logo made absolute under that
        // URL and the Instagram link as sameAs, in that order.
        Assert.Matches("\"name\":\"Acme\",\"url\":\"http://[^\"]+/\",\"logo\":\"http://[^\"]+/media/logo.png\",\"sameAs\":\\[\"https://instagram.com/acme\"\\]", html);

        // With authentication on and the guest home off, a visitor at / gets a redirect to
        // /auth/sign-in with / encoded as redirectUrl, and the render is a sign-in page. Saving
        // branding with only Name replaces those two flags.
        await Expect(App + "SAVE_BRANDING", new { Values = new { Name = "Acme", AuthenticationEnabled = "true", GuestHomeEnabled = "false" } });
        Assert.Equal("/auth/sign-in?redirectUrl=%2F", Data(await Visitor(App + "GET_SITE_PAGE", new { Path = "/" })).GetProperty("Redirect").GetString());
        Assert.Contains("<title>Sign in</title>", (await Render("/")).Html);
        await Expect(App + "SAVE_BRANDING", new { Values = new { Name = "Acme" } });

        // Sign-up setup lists User as its only default role.
        var signup = Data(await Expect(App + "GET_SIGNUP_SETUP", new { }));
        Assert.Equal(new[] { "User" }, signup.GetProperty("DefaultRoles").EnumerateArray().Select(r => r.GetString()));
    }

    [Fact]
    public async Task Tracking_keeps_only_known_tags_and_no_marketing_on_a_child_directed_site()
    {
        // The tag id comes back upper-cased, g-abc123 as G-ABC123. Consent keeps only Title,
        // dropping the position and the javascript: policy URL.
        var saved = Data(await Expect(App + "SAVE_TRACKING", new { Values = new { Tags = new[] { new { Provider = "google_tag", ExternalId = "g-abc123" } }, Consent = new { Title = "Cookies", Position = "top", PolicyUrl = "javascript:x" } } }));
        Assert.Equal("G-ABC123", saved.GetProperty("Tags")[0].GetProperty("ExternalId").GetString());
        Assert.Equal("{\"Title\":\"Cookies\"}", saved.GetProperty("Consent").GetRawText());
        // An id that doesn't fit the provider gives TAG_IS_INVALID, and a Meta pixel on a site
        // marked ChildDirected gives TAG_NOT_ALLOWED_CHILD_DIRECTED.
        Assert.Equal("OBROVIK_APP_WEBSITE_STUDIO_TAG_IS_INVALID", Code(await host.RunAsRoot(App + "SAVE_TRACKING", new { Values = new { Tags = new[] { new { Provider = "GOOGLE_TAG", ExternalId = "nope" } } } })));
        Assert.Equal("OBROVIK_APP_WEBSITE_STUDIO_TAG_NOT_ALLOWED_CHILD_DIRECTED", Code(await host.RunAsRoot(App + "SAVE_TRACKING", new { Values = new { ChildDirected = true, Tags = new[] { new { Provider = "META_PIXEL", ExternalId = "123456789012345" } } } })));
        Assert.Equal(1, Data(await Expect(App + "GET_TRACKING", new { })).GetProperty("PolicyVersion").GetInt32());
    }

    [Fact]
    public async Task A_signed_in_user_reads_and_changes_only_the_pages_they_created()
    {
        // INSERT_USER_RECORD creates a page owned by the caller. The page from INSERT_RECORD is
        // then reassigned by SetCreator to a newly signed-up user.
        string mine = Data(await Expect(App + "INSERT_USER_RECORD", new { Collection = Pages, Data = new { Name = "Mine", Slug = "mine-" + Guid.NewGuid().ToString("N")[..6], IsDraft = true } })).GetString();
        string theirs = Data(await Expect(App + "INSERT_RECORD", new { Collection = Pages, Data = new { Name = "Theirs", Slug = "theirs-" + Guid.NewGuid().ToString("N")[..6], IsDraft = false } })).GetString();
        string name = "ws" + Guid.NewGuid().ToString("N")[..10];
        // Signs up a fresh user through the visitor path to get an Id other than root's.
        string other = Data(await Visitor("OBROVIK_PROVIDER_AUTHENTICATION_SIGNUP", new { Username = name, Email = name + "@example.com", Password = "Member#Pass123", Fullname = name })).GetProperty("Id").GetString();
        await SetCreator(theirs, other);

        // The user record actions see only pages the caller created. The reassigned page is absent
        // from the list, reading and updating it fail, and deleting it leaves it unchanged.
        var own = Data(await Expect(App + "GET_USER_RECORDS", new { Collection = Pages })).EnumerateArray().Select(r => r.GetProperty("Id").GetString()).ToList();
        Assert.Contains(mine, own);
        Assert.DoesNotContain(theirs, own);
        Assert.False((await host.RunAsRoot(App + "GET_USER_RECORD_BY_ID", new { Collection = Pages, Id = theirs })).GetProperty("Success").GetBoolean());
        Assert.False((await host.RunAsRoot(App + "UPDATE_USER_RECORD", new { Collection = Pages, Id = theirs, Data = new { Name = "Taken" } })).GetProperty("Success").GetBoolean());
        await host.RunAsRoot(App + "DELETE_USER_RECORD", new { Collection = Pages, Id = theirs });
        Assert.Equal("Theirs", (await Page(theirs)).GetProperty("Name").GetString());

        await Expect(App + "UPDATE_USER_RECORD", new { Collection = Pages, Id = mine, Data = new { Name = "Mine again" } });
        Assert.Equal("Mine again", (await Page(mine)).GetProperty("Name").GetString());
        // User records refuse the themes collection with COLLECTION_IS_REQUIRED, while PAGE_MODES
        // lists four records.
        Assert.Equal("OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED", Code(await host.RunAsRoot(App + "INSERT_USER_RECORD", new { Collection = App + "THEMES", Data = new { Name = "x" } })));
        Assert.Equal(4, Data(await Expect(App + "GET_USER_RECORDS", new { Collection = App + "PAGE_MODES" })).GetArrayLength());
    }

    [Fact]
    public async Task The_admin_reaches_only_the_studio_collections_and_holds_every_permission()
    {
        // Root holds all four permissions, and a collection of another component is refused with
        // COLLECTION_IS_REQUIRED.
        Assert.Equal(new[] { "Read", "Write", "Update", "Delete" }, Data(await Expect(App + "GET_DATA", new { })).GetProperty("Permissions").EnumerateArray().Select(p => p.GetString()));
        Assert.Equal("OBROVIK_APP_WEBSITE_STUDIO_COLLECTION_IS_REQUIRED", Code(await host.RunAsRoot(App + "GET_RECORDS", new { Collection = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES" })));
        // The slug HOME finds the page named Home.
        Assert.Equal("Home", Data(await Expect(App + "GET_PAGE_BY_SLUG", new { Slug = "HOME" })).GetProperty("Name").GetString());
        // A filter matching nothing is answered with the error NO_RECORDS_FOUND. toolbar matches
        // two page modes, and Page 1 with PageSize 1 cuts that to one.
        Assert.Equal("OBROVIK_APP_WEBSITE_STUDIO_NO_RECORDS_FOUND", Code(await host.RunAsRoot(App + "GET_RECORDS", new { Collection = Pages, FilterText = "no-such-text-anywhere" })));
        Assert.Equal(2, Data(await Expect(App + "GET_RECORDS", new { Collection = App + "PAGE_MODES", FilterText = "toolbar" })).GetArrayLength());
        Assert.Equal(1, Data(await Expect(App + "GET_RECORDS", new { Collection = App + "PAGE_MODES", FilterText = "toolbar", Page = 1, PageSize = 1 })).GetArrayLength());
    }

    [Fact]
    public async Task The_assistant_answers_through_the_llm_provider_and_needs_an_instruction()
    {
        // The expected text, fixed by the service at stubUrl, places the Context after THE PAGE
        // NOW: and the Instruction after REQUEST:. This checks what the app passed through the LLM
        // provider.
        var answer = Data(await Expect(App + "ASK_AI", new { Instruction = "Add a heading", Knowledge = "Heading: Html", Context = "[]", History = new[] { new { Role = "user", Content = "earlier" } } }));
        Assert.Equal("THE PAGE NOW: [] REQUEST: Add a heading", answer.GetProperty("Text").GetString());
        // An instruction of only spaces counts as missing.
        Assert.Equal("OBROVIK_APP_WEBSITE_STUDIO_AI_REQUEST_IS_REQUIRED", Code(await host.RunAsRoot(App + "ASK_AI", new { Instruction = "  " })));
    }

    [Fact]
    public async Task The_splash_screen_is_the_chosen_published_page_served_to_visitors()
    {
        // The splash page is chosen by its id in branding. Saving branding again with only Name
        // makes GET_SPLASH_SCREEN return null Html.
        string slug = "splash-" + Guid.NewGuid().ToString("N")[..6];
        string id = Data(await Expect(App + "INSERT_RECORD", new { Collection = Pages, Data = new { Name = "Splash", Slug = slug, Content = Blocks(Heading("Coming soon")), IsDraft = false } })).GetString();
        await Expect(App + "SAVE_BRANDING", new { Values = new { Name = "Acme", SplashPageId = id } });
        Assert.Contains("<h1>Coming soon</h1>", Data(await Visitor(App + "GET_SPLASH_SCREEN", new { })).GetProperty("Html").GetString());
        await Expect(App + "SAVE_BRANDING", new { Values = new { Name = "Acme" } });
        Assert.Equal(JsonValueKind.Null, Data(await Visitor(App + "GET_SPLASH_SCREEN", new { })).GetProperty("Html").ValueKind);
    }

    /// <summary>
    /// Applies a theme with the given code, name and pages, plus a navbar paragraph using
    /// {{site.name}}, and returns the response's Data.
    /// </summary>
    private async Task<JsonElement> ApplyTheme(string code, string name, object pages)
        => Data(await Expect(App + "APPLY_THEME", new
        {
            Code = code, Name = name, Pages = pages,
            Navbar = new { Content = Blocks(new { id = "n", type = "Paragraph", data = new { Html = "Menu of {{site.name}}" } }) },
        }));

    /// <summary>
    /// Renders a path as a visitor and returns the status code and HTML.
    /// </summary>
    private async Task<(int Status, string Html)> Render(string path)
    {
        var content = Data(await Visitor(App + "RENDER_SITE_PAGE", new { Path = path }));
        return (content.GetProperty("StatusCode").GetInt32(), content.GetProperty("Content").GetString());
    }

    /// <summary>
    /// Reads one page by Id through GET_RECORDS_BY_CONDITIONS and takes the first record; with no
    /// match the index throws.
    /// </summary>
    private async Task<JsonElement> Page(string id)
        => Data(await Expect(App + "GET_RECORDS_BY_CONDITIONS", new { Collection = Pages, Parameters = new[] { new { Name = "Id", Value = id, Condition = 0 } } }))[0];

    private static bool IsDraft(JsonElement page) => page.GetProperty("IsDraft").GetBoolean();

    private static object Heading(string text) => new { id = "h", type = "Heading", data = new { Level = "h1", Html = text } };

    /// <summary>
    /// Serializes the blocks to a JSON array string; with no arguments it is an empty array.
    /// </summary>
    private static string Blocks(params object[] blocks) => JsonSerializer.Serialize(blocks);

    /// <summary>
    /// Sets a page's CreatedBy directly in the fixture's database. The connection string comes from
    /// TALTEREX_TEST_CONNECTION_STRING or a localhost default, and pooling is off so disposing
    /// closes the physical connection.
    /// </summary>
    private async Task SetCreator(string page, string user)
    {
        var connection = new NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("TALTEREX_TEST_CONNECTION_STRING")
            ?? "Host=localhost;Port=5432;Username=talterex;Password=talterex") { Database = WebsiteStudioFixture.Database, Pooling = false };
        await using var sql = new NpgsqlConnection(connection.ConnectionString);
        await sql.OpenAsync();
        // The schema and the upper-case collection name are double-quoted, because PostgreSQL
        // folds unquoted identifiers to lower case; both ids are passed as Guid parameters, and
        // exactly one row must change.
        await using var command = new NpgsqlCommand($"UPDATE system.\"{Pages}\" SET \"CreatedBy\" = @user WHERE \"Id\" = @page", sql);
        command.Parameters.AddWithValue("user", Guid.Parse(user));
        command.Parameters.AddWithValue("page", Guid.Parse(page));
        Assert.Equal(1, await command.ExecuteNonQueryAsync());
    }

    private async Task<JsonElement> Visitor(string action, object data)
    {
        // Default JsonSerializerOptions keep property names as written, such as Action and Path,
        // where PostAsJsonAsync without options would camel-case them.
        using var response = await host.Client.PostAsJsonAsync("core/RunAction", new { Action = action, Data = data }, new JsonSerializerOptions());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Runs as root and asserts success with the action and response in the message, returning the
    /// whole result so callers take Data.
    /// </summary>
    private async Task<JsonElement> Expect(string action, object data)
    {
        var result = await host.RunAsRoot(action, data);
        Assert.True(result.GetProperty("Success").GetBoolean(), action + ": " + result);
        return result;
    }

    private static JsonElement Data(JsonElement result) => result.GetProperty("Data");

    private static string Code(JsonElement result) => result.GetProperty("ErrorCode").GetString();
}
