/*
 * Tests create categories, tags and posts as root with a short random key in every name and slug,
 * so rows left by earlier runs do not match. They then read the content back anonymously through
 * Public, which fails on any unsuccessful call and returns only Data. Succeeds does the same check
 * for root calls but returns the whole result, whose Data often holds the new record's id. Scalar
 * queries the database directly for the publish job's registration and the settings row count. The
 * scheduled-post test calls the publish action itself once the post is due, rather than waiting
 * for the recurring job to fire.
 */
using System.Diagnostics;
using System.Text.Json;
using Npgsql;

namespace TalteRex.Tests.Blogs;

/// <summary>
/// The blogs app (030 + 067): categories, tags and posts written as root, read back through the
/// public actions (anonymous), which hide unpublished posts and the audit columns; scheduled posts
/// are published by the app's recurring background job.
/// </summary>
[Collection(HostCollection.Name)]
public class BlogsTests(HostFixture host)
{
    private const string Prefix = "OBROVIK_APP_BLOGS_";

    [Fact]
    public async Task Published_posts_are_read_publicly_by_slug_category_and_tag_and_others_stay_hidden()
    {
        // The first eight hex digits of a fresh GUID.
        string key = Guid.NewGuid().ToString("N")[..8];
        var (category, tag) = await CategoryAndTag(key);
        // The slug is sent as "Open key!" and later found as "open-key", so stored slugs are
        // normalized: lowercased, space to hyphen, "!" dropped. E.g. "Open 1a2b3c4d!" becomes
        // "open-1a2b3c4d".
        await Succeeds("CREATE_BLOG_POST", new { Title = "Open " + key, Slug = "Open " + key + "!", Category = category, Tags = tag, Status = "Published",
            Content = new[] { new { Node = "Paragraph", Data = new { Text = "Hello" } } } });
        string other = (await Succeeds("CREATE_BLOG_TAG", new { Name = "other" + key })).GetProperty("Data").GetString();
        // No Status is given, so this post stays unpublished; it shares the category and the first
        // tag with the open post and adds the second tag.
        await Succeeds("CREATE_BLOG_POST", new { Title = "Draft " + key, Slug = "draft-" + key, Category = category, Tags = tag + "," + other });

        var bySlug = await Public("GET_PUBLISHED_BLOG_POST_BY_SLUG", new { Slug = "open-" + key });
        var post = Assert.Single(bySlug.EnumerateArray());
        Assert.Equal("Published", post.GetProperty("Status").GetString());
        Assert.Contains("Hello", post.GetProperty("Content").GetString());
        Assert.Equal("Category " + key, post.GetProperty("CategoryName").GetString());
        // Only the one tag of the open post is listed.
        Assert.Equal("tag" + key, post.GetProperty("TagNames").GetString());
        Assert.False(post.TryGetProperty("CreatedBy", out _));

        Assert.Empty((await Public("GET_PUBLISHED_BLOG_POST_BY_SLUG", new { Slug = "draft-" + key })).EnumerateArray());
        // The category slug "Cat key" is found as "cat-key". The tag search sends "TAG" plus the
        // key for a tag stored in lower case, so tag names match regardless of case. Each list
        // holds only the open post, though the draft shares its category and tag.
        foreach (var list in new[] {
            await Public("GET_PUBLISHED_BLOG_POSTS_BY_CATEGORY_SLUG", new { Slug = "cat-" + key }),
            await Public("GET_PUBLISHED_BLOG_POSTS_BY_TAGS", new { TagNames = new[] { "TAG" + key } }) })
        {
            Assert.Equal(new[] { "Open " + key }, list.EnumerateArray().Select(p => p.GetProperty("Title").GetString()));
        }
        var categories = await Public("GET_PUBLIC_BLOG_CATEGORIES", new { });
        Assert.All(categories.EnumerateArray(), c => Assert.False(c.TryGetProperty("CreatedBy", out _)));

        // An exact repeat of a stored slug is refused.
        var dup = await host.RunAsRoot(Prefix + "CREATE_BLOG_POST", new { Title = "Other " + key, Slug = "open-" + key, Category = category });
        Assert.Equal("BLOG_SLUG_ALREADY_EXISTS", dup.GetProperty("ErrorCode").GetString());
        // "OPEN key" normalizes to the slug already stored, so it is refused too.
        var sameOnceNormalized = await host.RunAsRoot(Prefix + "CREATE_BLOG_POST", new { Title = "Another " + key, Slug = "OPEN " + key, Category = category });
        Assert.Equal("BLOG_SLUG_ALREADY_EXISTS", sameOnceNormalized.GetProperty("ErrorCode").GetString());
        // The "other" tag is still used by the draft post, so it cannot be deleted.
        var inUse = await host.RunAsRoot(Prefix + "DELETE_BLOG_TAGS", new { Ids = new[] { other } });
        Assert.Equal("BLOG_TAGS_IN_USE_BY_BLOG_POSTS", inUse.GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public async Task Scheduled_post_is_published_by_the_recurring_job_once_due()
    {
        string key = Guid.NewGuid().ToString("N")[..8];
        var (category, _) = await CategoryAndTag(key);
        // A ScheduledFor one minute in the past is refused at creation.
        var past = await host.RunAsRoot(Prefix + "CREATE_BLOG_POST", new { Title = "Past " + key, Slug = "past-" + key, Category = category, Status = "Scheduled", ScheduledFor = DateTime.UtcNow.AddMinutes(-1) });
        Assert.Equal("BLOG_SCHEDULE_TIME_PASSED", past.GetProperty("ErrorCode").GetString());

        // Three seconds ahead: accepted now and due soon.
        DateTime at = DateTime.UtcNow.AddSeconds(3);
        await Succeeds("CREATE_BLOG_POST", new { Title = "Later " + key, Slug = "later-" + key, Category = category, Status = "Scheduled", ScheduledFor = at });
        Assert.Empty((await Public("GET_PUBLISHED_BLOG_POST_BY_SLUG", new { Slug = "later-" + key })).EnumerateArray());

        // The app registers its job with the background-jobs provider shortly after it loads.
        for (var waited = Stopwatch.StartNew(); await Scalar("SELECT value FROM hangfire.hash WHERE key = 'recurring-job:OBROVIK_APP_BLOGS_PUBLISH_SCHEDULED_POSTS' AND field = 'Cron'") == null; await Task.Delay(1000))
        {
            // Registration happens some time after the app loads, so this polls once a second for
            // up to 90 seconds.
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(90), "the publish job was not registered");
        }
        // The cron fires every five minutes, too seldom to wait for in a test.
        Assert.Equal("*/5 * * * *", await Scalar("SELECT value FROM hangfire.hash WHERE key = 'recurring-job:OBROVIK_APP_BLOGS_PUBLISH_SCHEDULED_POSTS' AND field = 'Cron'"));

        // The job's action, as the recurring job runs it every five minutes.
        await Task.Delay(at - DateTime.UtcNow + TimeSpan.FromSeconds(1));
        // Published counts every due post the run published, which may include posts from other
        // tests, hence at least one.
        var run = await Succeeds("RUN_PUBLISH_SCHEDULED_JOB", new { });
        Assert.True(run.GetProperty("Data").GetProperty("Published").GetInt32() >= 1, run.ToString());

        var post = Assert.Single((await Public("GET_PUBLISHED_BLOG_POST_BY_SLUG", new { Slug = "later-" + key })).EnumerateArray());
        // The "s" format drops fractions. The check shows PublishedOn is stamped with the
        // scheduled time, not the time of the run, e.g. at 10:00:03.7 and PublishedOn both read
        // "…T10:00:03".
        Assert.Equal(at.ToString("s"), post.GetProperty("PublishedOn").GetDateTime().ToUniversalTime().ToString("s"));
    }

    [Fact]
    public async Task Listing_seo_settings_are_kept_as_sent()
    {
        await Succeeds("UPDATE_BLOGS_SETTINGS", new { ListingSeo = new { Title = "All posts", Description = "Everything" } });
        // The second update replaces the first settings.
        await Succeeds("UPDATE_BLOGS_SETTINGS", new { ListingSeo = new { Title = "Blog", Description = "News" } });

        var seo = (await Succeeds("GET_BLOGS_SETTINGS", new { })).GetProperty("Data").GetProperty("ListingSeo");
        Assert.Equal("Blog", seo.GetProperty("Title").GetString());
        Assert.Equal("News", seo.GetProperty("Description").GetString());
        // count(*) returns a bigint, hence 1L; a single row means the settings are kept in one row
        // however often they are updated.
        Assert.Equal(1L, await Scalar("SELECT count(*) FROM system.\"OBROVIK_APP_BLOGS_SETTINGS\""));
    }

    /// <summary>
    /// Creates a category and a tag named with the key and returns their ids.
    /// </summary>
    private async Task<(string Category, string Tag)> CategoryAndTag(string key)
    {
        string category = (await Succeeds("CREATE_BLOG_CATEGORY", new { Name = "Category " + key, Slug = "Cat " + key })).GetProperty("Data").GetString();
        string tag = (await Succeeds("CREATE_BLOG_TAG", new { Name = "tag" + key })).GetProperty("Data").GetString();
        return (category, tag);
    }

    private async Task<JsonElement> Succeeds(string action, object data)
    {
        JsonElement result = await host.RunAsRoot(Prefix + action, data);
        Assert.True(result.GetProperty("Success").GetBoolean(), action + ": " + result);
        return result;
    }

    /// <summary>An anonymous call of a public action.</summary>
    private async Task<JsonElement> Public(string action, object data)
    {
        // No cookie is passed, so the call is anonymous.
        JsonElement result = await host.RunAction(Prefix + action, data);
        Assert.True(result.GetProperty("Success").GetBoolean(), action + ": " + result);
        return result.GetProperty("Data");
    }

    /// <summary>
    /// Returns the raw scalar, null when no row matches, so callers compare it to null, to a string
    /// or to a long.
    /// </summary>
    private async Task<object> Scalar(string sql)
    {
        await using var connection = new NpgsqlConnection(host.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        return await command.ExecuteScalarAsync();
    }
}
