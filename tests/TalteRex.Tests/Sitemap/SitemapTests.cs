/*
 * Exercises the sitemap app through root-run actions on the shared host. It generates sitemaps.org
 * XML from a list of URLs, then takes one saved sitemap through create, list, update to draft and
 * delete. It also checks that bad input is refused with specific error codes. Every call joins the
 * app prefix with a verb, and Succeeds asserts Success before returning only the Data element, so
 * a failure message carries the action name and the whole response.
 */
using System.Text.Json;
using System.Xml.Linq;

namespace TalteRex.Tests.Sitemap;

/// <summary>
/// The sitemap app (071): sitemaps.org XML built from URLs, and sitemaps saved per user.
/// </summary>
[Collection(HostCollection.Name)]
public class SitemapTests(HostFixture host)
{
    /// <summary>
    /// Error-code checks call host.RunAsRoot directly with this prefix, because Succeeds would fail
    /// the test on the unsuccessful response they expect.
    /// </summary>
    private const string Prefix = "OBROVIK_APP_SITEMAP_";
    /// <summary>
    /// Elements of the generated XML live in this namespace, so a lookup by the bare name url would
    /// find nothing.
    /// </summary>
    private static readonly XNamespace Ns = "http://www.sitemaps.org/schemas/sitemap/0.9";

    [Fact]
    public async Task Sitemap_xml_is_generated_saved_read_updated_and_deleted()
    {
        // The third URL differs from the second only in the letter case of its host, and the
        // assertions expect two entries, so that duplicate is dropped; Weekly is expected back as
        // weekly.
        var generated = await Succeeds("GENERATE_SITEMAP", new
        {
            Urls = new[] { "https://example.com/", "https://example.com/about", "https://EXAMPLE.com/about" },
            ChangeFreq = "Weekly",
            Priority = "0.8",
        });
        var urls = XDocument.Parse(generated.GetProperty("XmlContent").GetString()).Root!.Elements(Ns + "url").ToList();
        Assert.Equal(new[] { "https://example.com/", "https://example.com/about" }, urls.Select(u => (string)u.Element(Ns + "loc")));
        Assert.All(urls, u => Assert.Equal("weekly", (string)u.Element(Ns + "changefreq")));

        // A fresh GUID in the name picks this sitemap out of the list, which may hold sitemaps
        // saved by other tests on the shared host.
        string name = "Site " + Guid.NewGuid().ToString("N");
        string id = (await Succeeds("CREATE_SITEMAP", new { Name = name, Urls = new[] { "https://example.com/a", "https://example.com/b" }, Status = "published" }))
            .GetProperty("Id").GetString();
        var saved = Assert.Single((await Succeeds("GET_SITEMAPS", new { })).EnumerateArray(), s => s.GetProperty("Name").GetString() == name);
        Assert.Equal(2, saved.GetProperty("UrlCount").GetInt32());
        Assert.Contains("<loc>https://example.com/b</loc>", saved.GetProperty("XmlContent").GetString());

        // The update replaces the URL list with UrlEntries carrying a per-URL priority and moves
        // the sitemap to draft. The two reads after it show that a listing with no Status leaves
        // the draft out, while Status draft returns it.
        await Succeeds("UPDATE_SITEMAP", new { Id = id, Name = name, UrlEntries = new[] { new { Loc = "https://example.com/c", Priority = "0.5" } }, Status = "draft" });
        Assert.DoesNotContain((await Succeeds("GET_SITEMAPS", new { })).EnumerateArray(), s => s.GetProperty("Id").GetString() == id);
        var draft = Assert.Single((await Succeeds("GET_SITEMAPS", new { Status = "draft" })).EnumerateArray(), s => s.GetProperty("Id").GetString() == id);
        Assert.Equal(new[] { "https://example.com/c" }, draft.GetProperty("Urls").EnumerateArray().Select(u => u.GetString()));
        Assert.Contains("<priority>0.5</priority>", draft.GetProperty("XmlContent").GetString());

        await Succeeds("DELETE_SITEMAP", new { Id = id });
        // Status all must include drafts, so absence here shows the row is gone; a second delete
        // then answers NOT_FOUND.
        Assert.DoesNotContain((await Succeeds("GET_SITEMAPS", new { Status = "all" })).EnumerateArray(), s => s.GetProperty("Id").GetString() == id);
        Assert.Equal("NOT_FOUND", (await host.RunAsRoot(Prefix + "DELETE_SITEMAP", new { Id = id })).GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public async Task Requests_with_bad_urls_priorities_or_no_name_are_refused()
    {
        // Each case pairs an action and body with the ErrorCode it should yield: an ftp URL,
        // priority 1.5, a URL list holding only a space, the bare word example as BaseUrl, and a
        // create with no Name.
        var cases = new (string Action, object Data, string Error)[]
        {
            ("GENERATE_SITEMAP", new { Urls = new[] { "ftp://example.com/" } }, "INVALID_URL"),
            ("GENERATE_SITEMAP", new { Urls = new[] { "https://example.com/" }, Priority = "1.5" }, "INVALID_PRIORITY"),
            ("GENERATE_SITEMAP", new { Urls = new[] { " " } }, "URLS_REQUIRED"),
            ("GENERATE_SITEMAP", new { BaseUrl = "example", Urls = new[] { "https://example.com/" } }, "INVALID_BASE_URL"),
            ("CREATE_SITEMAP", new { Urls = new[] { "https://example.com/" } }, "NAME_REQUIRED"),
        };
        foreach (var (action, data, error) in cases)
        {
            Assert.Equal(error, (await host.RunAsRoot(Prefix + action, data)).GetProperty("ErrorCode").GetString());
        }
    }

    /// <summary>
    /// Runs the prefixed action as root, fails with the action name and full response unless
    /// Success is true, and returns only Data.
    /// </summary>
    private async Task<JsonElement> Succeeds(string action, object data)
    {
        JsonElement result = await host.RunAsRoot(Prefix + action, data);
        Assert.True(result.GetProperty("Success").GetBoolean(), action + ": " + result);
        return result.GetProperty("Data");
    }
}
