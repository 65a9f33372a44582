/*
 * Exercises the Meta Ads app through the shared AdsFixture, in the same way as the Ads Manager
 * tests, and reuses AdsManagerTests.Credentials for the Meta settings. Its Project helper saves a
 * project, then finds the new id by its unique name in GET_PROJECTS. Lead writes a lead row
 * straight into the app's table for the conversion test. Jpeg supplies small image bytes for
 * uploads. The last test goes beyond the app to presigned links from the object storage provider.
 */
using System.Diagnostics;
using System.Text.Json;

namespace TalteRex.Tests.Ads;

/// <summary>
/// The Meta Ads app against the Meta Graph stand-in, as root: projects and members, sync and reports,
/// posts published to the Page and Instagram, a lead's conversion event, the assistant and the
/// scheduled jobs.
/// </summary>
[Collection(AdsCollection.Name)]
public class MetaAdsTests(AdsFixture host)
{
    /// <summary>
    /// Prefix of every Meta Ads action name.
    /// </summary>
    private const string App = "OBROVIK_APP_META_ADS_";

    [Fact]
    public async Task Project_is_created_renamed_and_its_members_and_invites_are_managed()
    {
        // An empty dictionary gives the project no settings.
        string id = await Project("Members", []);
        var invites = await host.Expect(App + "INVITE_PROJECT_MEMBER", new { ProjectId = id, Email = "Guest@Example.com" });
        string invite = Assert.Single(invites.EnumerateArray()).GetProperty("Id").GetString();
        // Cancelling the only invite leaves an empty invite list.
        Assert.Empty((await host.Expect(App + "CANCEL_PROJECT_INVITE", new { ProjectId = id, InviteId = invite })).EnumerateArray());

        string name = "member" + Key();
        // A real account is signed up first so it can be added directly by e-mail; the signup
        // result is not checked.
        await host.RunAsRoot("OBROVIK_PROVIDER_AUTHENTICATION_SIGNUP", new { Username = name, Email = name + "@example.com", Password = "Member#Pass123", Fullname = name });
        var members = await host.Expect(App + "ADD_PROJECT_MEMBER", new { ProjectId = id, Email = name + "@example.com" });
        string member = members.EnumerateArray().Single(m => m.GetProperty("Email").GetString() == name + "@example.com").GetProperty("UserId").GetString();
        // Adding the same user again, this time by UserId, is refused as ALREADY_MEMBER.
        Assert.Equal("ALREADY_MEMBER", await host.Refusal(App + "ADD_PROJECT_MEMBER", new { ProjectId = id, UserId = member }));
        // After the removal only one member is left, the creator.
        Assert.Single((await host.Expect(App + "REMOVE_PROJECT_MEMBER", new { ProjectId = id, UserId = member })).EnumerateArray());

        // The project is renamed and deactivated in one save, and both changes are read back.
        await host.Expect(App + "SAVE_PROJECT", new { ProjectId = id, Name = "Renamed " + name, IsActive = false });
        var project = await host.Expect(App + "GET_PROJECT", new { ProjectId = id });
        Assert.Equal(("Renamed " + name, false), (project.GetProperty("Name").GetString(), project.GetProperty("IsActive").GetBoolean()));

        await host.Expect(App + "DELETE_PROJECT", new { Id = id });
        Assert.Equal("NOT_FOUND", await host.Refusal(App + "GET_PROJECT", new { ProjectId = id }));
    }

    [Fact]
    public async Task Sync_stores_the_account_campaigns_and_insights_that_campaigns_and_reports_read()
    {
        string id = await Project("Reporting", AdsManagerTests.Credentials(Key(), ["ReportRecipients"], ["owner@example.com"]));
        var sync = await host.Expect(App + "SYNC_NOW", new { ProjectId = id, Days = 2 });
        Assert.Equal((2, 4), (sync.GetProperty("Campaigns").GetInt32(), sync.GetProperty("InsightRows").GetInt32()));

        var campaigns = (await host.Expect(App + "GET_CAMPAIGNS", new { ProjectId = id })).GetProperty("Campaigns").EnumerateArray().ToList();
        // The leads campaign is expected to carry a LIFETIME budget and a spend equal to the sum
        // of its daily rows.
        var leads = campaigns.Single(c => c.GetProperty("Objective").GetString() == "OUTCOME_LEADS");
        Assert.Equal("LIFETIME", leads.GetProperty("BudgetType").GetString());
        var detail = await host.Expect(App + "GET_CAMPAIGN_DETAIL", new { ProjectId = id, MetaCampaignId = leads.GetProperty("MetaCampaignId").GetString(), IncludeLive = true });
        Assert.Equal(leads.GetProperty("Spend").GetDecimal(), detail.GetProperty("Daily").EnumerateArray().Sum(d => d.GetProperty("Spend").GetDecimal()));
        // The age breakdown is expected to have 3 entries.
        Assert.Equal(3, detail.GetProperty("ByAge").GetArrayLength());

        var report = await host.Expect(App + "SEND_DAILY_REPORT", new { ProjectId = id, Email = true });
        Assert.Equal("SENT", report.GetProperty("Status").GetString());
        Assert.Single((await host.Expect(App + "GET_REPORTS", new { ProjectId = id })).EnumerateArray());
    }

    [Fact]
    public async Task Approved_post_is_published_to_the_Page_and_to_Instagram()
    {
        // AllowSelfApproval lets root approve the post it submits.
        string id = await Project("Posting", AdsManagerTests.Credentials(Key(), ["AllowSelfApproval"], ["true"]));
        string media = (await host.Expect(App + "UPLOAD_MEDIA", new { ProjectId = id, FileName = "square.jpg", ContentBase64 = Convert.ToBase64String(Jpeg()) }))
            .GetProperty("Id").GetString();
        string post = (await host.Expect(App + "CREATE_POST_DRAFT", new { ProjectId = id, Targets = new[] { "PAGE", "INSTAGRAM" }, Message = "Hello both", MediaIds = new[] { media } }))
            .GetProperty("Id").GetString();
        // Before REQUEST_APPROVAL, an approval sent with a placeholder hash is refused as
        // POST_NOT_EDITABLE.
        Assert.Equal("POST_NOT_EDITABLE", await host.Refusal(App + "APPROVE_POST", new { ProjectId = id, PostId = post, ContentHash = "x" }));
        string hash = (await host.Expect(App + "REQUEST_APPROVAL", new { ProjectId = id, PostId = post })).GetProperty("ContentHash").GetString();
        await host.Expect(App + "APPROVE_POST", new { ProjectId = id, PostId = post, ContentHash = hash });

        // The job is not tied to a project, so it may publish other due posts along with this one.
        await host.Expect(App + "RUN_PUBLISH_JOB", new { Mode = "PUBLISH" });
        var published = await host.Expect(App + "GET_POST", new { ProjectId = id, PostId = post });
        Assert.Equal("PUBLISHED", published.GetProperty("State").GetString());
        // The Instagram delivery is read back on the Graph for its caption, while the Page
        // delivery is checked by its Status.
        string instagram = published.GetProperty("Delivery").GetProperty("INSTAGRAM").GetProperty("MetaPostId").GetString();
        Assert.Equal("Hello both", (await host.Graph(instagram + "?fields=caption")).GetProperty("caption").GetString());
        Assert.Equal("PUBLISHED", published.GetProperty("Delivery").GetProperty("PAGE").GetProperty("Status").GetString());
    }

    [Fact]
    public async Task Lead_conversion_is_sent_to_the_pixel_only_for_a_lead_of_the_project_with_a_Meta_id()
    {
        string id = await Project("Leads", AdsManagerTests.Credentials(Key()));
        string other = await Project("Other", AdsManagerTests.Credentials(Key()));
        // The lead is given a click id; a lead without one is refused further down.
        string lead = await Lead(id, "fb.1.1700000000.click");

        // This action takes the project as Project rather than ProjectId, and its event count sits
        // under Result.
        var sent = await host.Expect(App + "SEND_CONVERSION_EVENT", new { Project = id, LeadId = lead, EventName = "Lead" });
        Assert.Equal(1, sent.GetProperty("Result").GetProperty("EventsReceived").GetInt32());

        // The same lead asked for under another project, and a lead of the right project with no
        // click id, both answer LEAD_NOT_FOUND.
        Assert.Equal("LEAD_NOT_FOUND", await host.Refusal(App + "SEND_CONVERSION_EVENT", new { Project = other, LeadId = lead, EventName = "Lead" }));
        Assert.Equal("LEAD_NOT_FOUND", await host.Refusal(App + "SEND_CONVERSION_EVENT", new { Project = id, LeadId = await Lead(id, null), EventName = "Lead" }));
    }

    [Fact]
    public async Task Assistant_answers_from_the_model_with_its_proposed_action()
    {
        string id = await Project("Assistant", []);
        // The model's answer proposes SEND_DAILY_REPORT and PAUSE_ALL, and only SEND_DAILY_REPORT
        // is expected to be kept.
        string answer = JsonSerializer.Serialize(new { Reply = "Send the report.", Actions = new[] { new { Type = "SEND_DAILY_REPORT" }, new { Type = "PAUSE_ALL" } } });
        var reply = await host.Expect(App + "CHAT_WITH_ASSISTANT", new { ProjectId = id, Messages = new[] { new { Role = "user", Content = answer } } });
        Assert.Equal("Send the report.", reply.GetProperty("Reply").GetString());
        Assert.Equal("SEND_DAILY_REPORT", Assert.Single(reply.GetProperty("Actions").EnumerateArray()).GetProperty("Type").GetString());
    }

    [Fact]
    public async Task Sync_daily_report_and_publish_jobs_are_registered_on_their_schedules()
    {
        // Job ids are App plus the short name. Each is polled in hangfire.hash for up to two
        // minutes.
        foreach (var (job, cron) in new[] { ("SYNC_EVERY_2H", "0 */2 * * *"), ("DAILY_REPORT", "0 4 * * *"), ("PUBLISH_POSTS", "*/5 * * * *") })
        {
            object found;
            for (var waited = Stopwatch.StartNew(); (found = await host.Scalar("SELECT value FROM hangfire.hash WHERE key = @key AND field = 'Cron'", ("key", "recurring-job:" + App + job))) == null; await Task.Delay(1000))
            {
                Assert.True(waited.Elapsed < TimeSpan.FromMinutes(2), job + " was not registered");
            }
            Assert.Equal(cron, found);
        }
    }

    [Fact]
    public async Task Hosted_object_storage_link_lives_the_asked_seconds()
    {
        const string Storage = "OBROVIK_PROVIDER_OBJECT_STORAGE_";
        // The bucket name is unique per run. The anonymous object's Plugin and Bucket are reused
        // in every storage call below.
        var inBucket = new { Plugin = "OBROVIK_PLUGIN_OBJECT_STORAGE_DORRAVEL", Bucket = "b" + Key() };
        await host.Expect(Storage + "CREATE_BUCKET", inBucket);
        // The object is uploaded from a temporary file that holds the JPEG bytes.
        string file = Path.GetTempFileName();
        await File.WriteAllBytesAsync(file, Jpeg());
        await host.Expect(Storage + "UPLOAD_OBJECT", new { inBucket.Plugin, inBucket.Bucket, ObjectKey = "a.jpg", Path = file });

        var link = await host.Expect(Storage + "GET_PRESIGNED_URL", new { inBucket.Plugin, inBucket.Bucket, ObjectKey = "a.jpg", Expiry = 60 });
        // Asked for 60 seconds, the expiry must fall 30 to 60 seconds from now, which leaves room
        // for the time the calls took.
        Assert.InRange(link.GetProperty("ExpiresAt").GetDateTimeOffset() - DateTimeOffset.UtcNow, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60));
        using var http = new HttpClient();
        // A fresh HttpClient without the host's cookie downloads the same bytes through the link.
        Assert.Equal(Jpeg(), await http.GetByteArrayAsync(link.GetProperty("DownloadUrl").GetString()));
        // A key that was never uploaded is refused as OBJECT_NOT_FOUND rather than given a link.
        Assert.Equal("OBJECT_NOT_FOUND", await host.Refusal(Storage + "GET_PRESIGNED_URL", new { inBucket.Plugin, inBucket.Bucket, ObjectKey = "b.jpg", Expiry = 60 }));
    }

    /// <summary>
    /// Random nine-digit suffix that keeps names unique in the shared database.
    /// </summary>
    private static string Key() => Random.Shared.NextInt64(100_000_000, 999_999_999).ToString();

    /// <summary>
    /// SAVE_PROJECT's data is not used. The id is found by the suffixed name instead, and Single
    /// fails if no project or several projects match.
    /// </summary>
    private async Task<string> Project(string name, Dictionary<string, string> settings)
    {
        name += " " + Key();
        await host.Expect(App + "SAVE_PROJECT", new { Name = name, Settings = settings });
        return (await host.Expect(App + "GET_PROJECTS", new { })).GetProperty("Projects").EnumerateArray()
            .Single(p => p.GetProperty("Name").GetString() == name).GetProperty("Id").GetString();
    }

    /// <summary>A lead row of the project, as the app that captures leads leaves it.</summary>
    private async Task<string> Lead(string project, string clickId) => (await host.Scalar(
        "INSERT INTO system.\"OBROVIK_APP_META_ADS_LEADS\" (\"Id\", \"Project\", \"Email\", \"FbClickId\", \"CreatedOn\") VALUES (gen_random_uuid(), @project, @email, @click, now()) RETURNING \"Id\"",
        ("project", Guid.Parse(project)), ("email", "Lead@Example.com"), ("click", (object)clickId ?? DBNull.Value))).ToString();

    /// <summary>The head of a 1080 x 1080 JPEG: start of image, JFIF and a baseline frame header.</summary>
    private static byte[] Jpeg() =>
        [0xFF, 0xD8, 0xFF, 0xE0, 0, 16, .. "JFIF\0"u8, 1, 1, 0, 0, 1, 0, 1, 0, 0, 0xFF, 0xC0, 0, 17, 8, 0x04, 0x38, 0x04, 0x38, 3, 1, 0x22, 0, 2, 0x11, 1, 3, 0x11, 1, 0xFF, 0xD9];
}
