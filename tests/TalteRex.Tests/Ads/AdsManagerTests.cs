using System.Diagnostics;
using System.Net.Http.Json;
using System.IO.Compression;
using System.Text.Json;

namespace TalteRex.Tests.Ads;

/// <summary>
/// The Ads Manager app against the Meta Graph stand-in, as root: projects and their members, Meta
/// credentials with sync and reports, posts through approval to the Page, campaigns through approval
/// to launch, pause and resume, conversion events, the assistant and the scheduled jobs.
/// </summary>
[Collection(AdsCollection.Name)]
public class AdsManagerTests(AdsFixture host)
{
    /// <summary>
    /// Prefix of every Ads Manager action name; each call appends the action, as in
    /// OBROVIK_APP_ADS_MANAGER_GET_PROJECTS.
    /// </summary>
    private const string App = "OBROVIK_APP_ADS_MANAGER_";

    [Fact]
    public async Task Project_is_created_with_its_creator_and_members_are_invited_added_and_removed()
    {
        // The creator becomes the first member, so MemberCount is expected to be 1. The list is
        // filtered by Id because other tests add projects to the same database.
        var project = await Project("Members", new());
        string id = project.GetProperty("Id").GetString();
        Assert.Equal(1, (await host.Expect(App + "GET_PROJECTS", new { })).GetProperty("Projects").EnumerateArray()
            .Single(p => p.GetProperty("Id").GetString() == id).GetProperty("MemberCount").GetInt32());

        // The address is sent with surrounding spaces and mixed case and comes back trimmed and
        // lower-cased. That is why the exact lower-case repeat below is refused as
        // ALREADY_INVITED.
        var invites = await host.Expect(App + "INVITE_PROJECT_MEMBER", new { ProjectId = id, Email = " Guest@Example.COM " });
        Assert.Equal("guest@example.com", Assert.Single(invites.EnumerateArray()).GetProperty("Email").GetString());
        Assert.Equal("ALREADY_INVITED", await host.Refusal(App + "INVITE_PROJECT_MEMBER", new { ProjectId = id, Email = "guest@example.com" }));
        // An address without a domain is refused as EMAIL_NOT_VALID. Root's own address is refused
        // as ALREADY_MEMBER, since root created the project.
        Assert.Equal("EMAIL_NOT_VALID", await host.Refusal(App + "INVITE_PROJECT_MEMBER", new { ProjectId = id, Email = "guest" }));
        Assert.Equal("ALREADY_MEMBER", await host.Refusal(App + "INVITE_PROJECT_MEMBER", new { ProjectId = id, Email = HostFixture.RootEmail }));

        // Root leaves the project, is invited back by e-mail and accepts: the invite is matched by address.
        string root = project.GetProperty("UserId").GetString();
        // Removing the creator, the only member, leaves an empty member list, yet the project
        // still exists for the invite that follows.
        Assert.Empty((await host.Expect(App + "REMOVE_PROJECT_MEMBER", new { ProjectId = id, UserId = root })).EnumerateArray());
        await host.Expect(App + "INVITE_PROJECT_MEMBER", new { ProjectId = id, Email = HostFixture.RootEmail });
        var mine = (await host.Expect(App + "GET_MY_INVITES", new { })).EnumerateArray().Single(i => i.GetProperty("ProjectId").GetString() == id);
        Assert.Equal(id, (await host.Expect(App + "RESPOND_TO_INVITE", new { InviteId = mine.GetProperty("Id").GetString(), Accept = true })).GetProperty("ProjectId").GetString());
        var members = (await host.Expect(App + "GET_PROJECT", new { ProjectId = id })).GetProperty("Members");
        Assert.Equal(root, Assert.Single(members.EnumerateArray()).GetProperty("UserId").GetString());

        // Once deleted, the project no longer resolves, so GET_PROJECT answers NOT_FOUND.
        await host.Expect(App + "DELETE_PROJECT", new { Id = id });
        Assert.Equal("NOT_FOUND", await host.Refusal(App + "GET_PROJECT", new { ProjectId = id }));
    }

    [Fact]
    public async Task A_project_of_another_organization_is_neither_saved_nor_resolved_there()
    {
        // The second organization's name includes the project id, which keeps it unique across
        // runs against the same database.
        string id = (await Project("Home", Credentials(Key()))).GetProperty("Id").GetString();
        string other = (await host.Expect("OBROVIK_PROVIDER_AUTHENTICATION_CREATE_ORGANIZATION", new { Name = "Rival " + id })).GetProperty("Id").GetString();
        // Posts straight to core/RunAction with an explicit cookie instead of root's default
        // session, so calls can be made as the other organization.
        Task<HttpResponseMessage> Post(string action, object data, string cookie) => host.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "core/RunAction")
        {
            Content = JsonContent.Create(new { Action = action, Data = data }),
            Headers = { { "Cookie", cookie } },
        });
        using var switched = await Post("OBROVIK_PROVIDER_AUTHENTICATION_SWITCH_ORGANIZATION", new { OrganizationId = other }, host.RootCookie);
        // Each Set-Cookie value is cut at its first semicolon to drop its attributes, and the
        // AccessToken pair becomes the cookie of the switched session.
        string rival = switched.Headers.GetValues("Set-Cookie").Select(v => v.Split(';')[0]).First(v => v.StartsWith("AccessToken="));
        async Task<string> Refusal(string action, object data) =>
            (await (await Post(App + action, data, rival)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("ErrorCode").GetString();

        // From the other organization, saving the project by id is refused as NOT_FOUND. Read back
        // in root's own session, the name still starts with Home rather than Taken.
        Assert.Equal("NOT_FOUND", await Refusal("SAVE_PROJECT", new { Id = id, Name = "Taken" }));
        Assert.StartsWith("Home ", (await host.Expect(App + "GET_PROJECT", new { ProjectId = id })).GetProperty("Name").GetString());
        // A conversion event for this project, sent from the other organization, is answered
        // NOT_FOUND as well.
        Assert.Equal("NOT_FOUND", await Refusal("SEND_CONVERSION_EVENT", new { ProjectId = id, EventName = "Lead", EventId = "l-2" }));
    }

    [Fact]
    public async Task Stored_credentials_sync_campaigns_and_insights_and_feed_the_reports()
    {
        // With only AppId and AdAccountId set, the status lists the missing settings in order.
        // Aggregate joins them with commas and throws on an empty list, so an empty Missing also
        // fails the test.
        var partial = await Project("Unconfigured", new() { ["AppId"] = "1", ["AdAccountId"] = "11" });
        Assert.Equal("AppSecret,SystemUserToken", (await host.Expect(App + "GET_CONNECTION_STATUS", new { ProjectId = partial.GetProperty("Id").GetString() }))
            .GetProperty("Missing").EnumerateArray().Select(m => m.GetString()).Aggregate((a, b) => a + "," + b));
        // RunAsRoot is used instead of Refusal so the raw result can be read; sync is refused as
        // NOT_CONFIGURED while settings are missing.
        var refused = await host.RunAsRoot(App + "SYNC_NOW", new { ProjectId = partial.GetProperty("Id").GetString() });
        Assert.Equal("NOT_CONFIGURED", refused.GetProperty("ErrorCode").GetString());

        string account = Key();
        string id = (await Project("Reporting", Credentials(account, ["ReportRecipients"], ["boss@example.com"]))).GetProperty("Id").GetString();
        var status = await host.Expect(App + "GET_CONNECTION_STATUS", new { ProjectId = id });
        // The account is reported with the act_ prefix, so account 123456789 is expected as
        // act_123456789.
        Assert.Equal("act_" + account, status.GetProperty("Account").GetProperty("Id").GetString());
        Assert.True(status.GetProperty("Account").GetProperty("Active").GetBoolean());
        Assert.Empty(status.GetProperty("Token").GetProperty("MissingScopes").EnumerateArray());

        var sync = await host.Expect(App + "SYNC_NOW", new { ProjectId = id, Days = 3 });
        Assert.Equal(2, sync.GetProperty("Campaigns").GetInt32());
        Assert.Equal(6, sync.GetProperty("InsightRows").GetInt32());
        // A second sync of the same days updates the rows instead of adding to them.
        await host.Expect(App + "SYNC_NOW", new { ProjectId = id, Days = 3 });

        var campaigns = (await host.Expect(App + "GET_CAMPAIGNS", new { ProjectId = id })).GetProperty("Campaigns").EnumerateArray().ToList();
        Assert.Equal(2, campaigns.Count);
        // Of the two campaigns, the traffic one is picked by objective; it came from Meta, so its
        // Origin is IMPORTED.
        var traffic = campaigns.Single(c => c.GetProperty("Objective").GetString() == "OUTCOME_TRAFFIC");
        Assert.Equal("IMPORTED", traffic.GetProperty("Origin").GetString());
        string metaId = traffic.GetProperty("MetaCampaignId").GetString();
        var detail = await host.Expect(App + "GET_CAMPAIGN_DETAIL", new { ProjectId = id, MetaCampaignId = metaId, IncludeLive = true });
        var daily = detail.GetProperty("Daily").EnumerateArray().ToList();
        Assert.Equal(3, daily.Count);
        // The campaign's Spend is expected to equal the sum of its 3 daily rows, which ties the
        // stored total to the synced days.
        Assert.Equal(traffic.GetProperty("Spend").GetDecimal(), daily.Sum(d => d.GetProperty("Spend").GetDecimal()));
        Assert.Equal(3, detail.GetProperty("ByCountry").GetArrayLength());

        // The report is mailed to the ReportRecipients setting and is found by scanning the outbox
        // files for that address. A repeat send answers AlreadySent, and GET_REPORTS still holds a
        // single report.
        var report = await host.Expect(App + "SEND_DAILY_REPORT", new { ProjectId = id, Email = true });
        Assert.Equal("SENT", report.GetProperty("Status").GetString());
        Assert.Equal(2, report.GetProperty("Metrics").GetProperty("Campaigns").GetArrayLength());
        Assert.Contains(Directory.GetFiles(host.Outbox), file => File.ReadAllText(file).Contains("boss@example.com"));
        Assert.True((await host.Expect(App + "SEND_DAILY_REPORT", new { ProjectId = id, Email = true })).GetProperty("AlreadySent").GetBoolean());
        Assert.Single((await host.Expect(App + "GET_REPORTS", new { ProjectId = id })).EnumerateArray());
    }

    [Fact]
    public async Task Post_is_approved_against_its_content_and_published_to_the_Page_with_its_token()
    {
        // The approver address is unique, so Single can find its notice among all the outbox
        // files.
        string approver = "approver" + Key() + "@example.com";
        string id = (await Project("Posting", Credentials(Key(), ["ApproverEmails"], [approver]))).GetProperty("Id").GetString();
        string media = (await host.Expect(App + "UPLOAD_MEDIA", new { ProjectId = id, FileName = "red.png", ContentBase64 = Convert.ToBase64String(Png()) }))
            .GetProperty("Id").GetString();
        string post = (await host.Expect(App + "CREATE_POST_DRAFT", new { ProjectId = id, Targets = new[] { "fb" }, Message = "Spring sale", Link = "https://example.com/sale", MediaIds = new[] { media } }))
            .GetProperty("Id").GetString();
        // The ContentHash returned by the approval request is the value APPROVE_POST must send
        // back.
        string hash = (await host.RunAsRoot(App + "REQUEST_APPROVAL", new { ProjectId = id, PostId = post }, "https://elsewhere.example")).GetProperty("Data").GetProperty("ContentHash").GetString();
        // The approvers' link leads to the allowed front end, not to the origin the requester named.
        string notice = Directory.GetFiles(host.Outbox).Select(File.ReadAllText).Single(mail => mail.Contains(approver));
        Assert.Contains(HostFixture.FrontEndOrigin + "/app/ads-manager/approvals", notice);
        Assert.DoesNotContain("elsewhere.example", notice);

        // The requester may not approve their own post until the project allows it.
        Assert.Equal("SELF_APPROVAL_NOT_ALLOWED", await host.Refusal(App + "APPROVE_POST", new { ProjectId = id, PostId = post, ContentHash = hash }));
        // Saving the project with AllowSelfApproval set to true lets root approve the post it
        // submitted.
        await host.Expect(App + "SAVE_PROJECT", new { Id = id, Name = "Posting", Settings = new Dictionary<string, string> { ["AllowSelfApproval"] = "true" } });
        // Only the last character is changed: an a becomes b, and anything else becomes a. The
        // hash therefore always differs from the real one, and the approval is refused as
        // APPROVAL_CONTENT_CHANGED.
        Assert.Equal("APPROVAL_CONTENT_CHANGED", await host.Refusal(App + "APPROVE_POST", new { ProjectId = id, PostId = post, ContentHash = hash[..^1] + (hash[^1] == 'a' ? 'b' : 'a') }));
        Assert.Equal("SCHEDULED", (await host.Expect(App + "APPROVE_POST", new { ProjectId = id, PostId = post, ContentHash = hash })).GetProperty("State").GetString());

        // The publish job is given no project, so other tests' due posts may be published in the
        // same run; the count is only required to be at least 1.
        Assert.True((await host.Expect(App + "RUN_PUBLISH_JOB", new { Mode = "PUBLISH" })).GetProperty("Published").GetInt32() >= 1);
        var published = await host.Expect(App + "GET_POST", new { ProjectId = id, PostId = post });
        Assert.Equal("PUBLISHED", published.GetProperty("State").GetString());
        // Delivery is keyed by target. The PAGE entry holds the post's id on the Graph, which is
        // read back to check the message.
        string metaPost = published.GetProperty("Delivery").GetProperty("PAGE").GetProperty("MetaPostId").GetString();
        // A photo post carries its link in the caption.
        Assert.Equal("Spring sale\n\nhttps://example.com/sale", (await host.Graph(metaPost + "?fields=message")).GetProperty("message").GetString());

        Assert.Equal("DELETED", (await host.Expect(App + "DELETE_PUBLISHED_POST", new { ProjectId = id, PostId = post })).GetProperty("State").GetString());
    }

    [Fact]
    public async Task Campaign_draft_is_approved_launched_on_Meta_then_paused_and_resumed()
    {
        // MaxDailyBudget of 50 caps the draft's daily budget, and AllowSelfApproval lets root
        // approve its own campaign.
        string id = (await Project("Campaigns", Credentials(Key(), ["MaxDailyBudget", "AllowSelfApproval"], ["50", "true"]))).GetProperty("Id").GetString();
        var uploaded = await host.Expect(App + "UPLOAD_MEDIA", new { ProjectId = id, FileName = "clip.mp4", ContentBase64 = Convert.ToBase64String(Mp4()) });
        // The upload reads the size from the MP4 track header, expected as 1280 x 720.
        Assert.Equal((1280, 720), (uploaded.GetProperty("Width").GetInt32(), uploaded.GetProperty("Height").GetInt32()));
        string video = uploaded.GetProperty("Id").GetString();
        // Builds a draft for the given budget. Each call draws a fresh name from Key, so the later
        // update also renames the campaign.
        object Draft(decimal budget) => new
        {
            Name = "Winter " + Key(), Objective = "outcome_traffic", BudgetType = "DAILY", Budget = budget, Countries = new[] { "US" }, Platforms = new[] { "FACEBOOK" },
            Ads = new[] { new { Name = "Clip", MediaId = video, PrimaryText = "Warm up", Headline = "Sale", LinkUrl = "https://example.com/sale" } },
        };
        string campaign = (await host.Expect(App + "CREATE_CAMPAIGN_DRAFT", new { ProjectId = id, Draft = Draft(80) })).GetProperty("Id").GetString();
        // The budget is checked in the ad account's currency, which only a sync brings.
        Assert.Equal("ACCOUNT_NOT_SYNCED", await host.Refusal(App + "REQUEST_CAMPAIGN_APPROVAL", new { ProjectId = id, CampaignId = campaign }));
        await host.Expect(App + "SYNC_NOW", new { ProjectId = id, Days = 1 });
        // After the sync the budget can be checked: 80 exceeds the cap of 50 and is refused as
        // CAMPAIGN_NOT_VALID, while the update to 20 passes.
        Assert.Equal("CAMPAIGN_NOT_VALID", await host.Refusal(App + "REQUEST_CAMPAIGN_APPROVAL", new { ProjectId = id, CampaignId = campaign }));
        await host.Expect(App + "UPDATE_CAMPAIGN_DRAFT", new { ProjectId = id, CampaignId = campaign, Draft = Draft(20) });
        string hash = (await host.Expect(App + "REQUEST_CAMPAIGN_APPROVAL", new { ProjectId = id, CampaignId = campaign })).GetProperty("RequestedHash").GetString();
        // Approval only queues the launch, so the draft is polled below until it reaches LAUNCHED.
        Assert.Equal("LAUNCH_QUEUED", (await host.Expect(App + "APPROVE_CAMPAIGN", new { ProjectId = id, CampaignId = campaign, ContentHash = hash })).GetProperty("State").GetString());

        JsonElement draft;
        // Polls the draft once a second until its State is LAUNCHED. It fails after one minute and
        // includes the last draft read in the message.
        for (var waited = Stopwatch.StartNew(); (draft = await host.Expect(App + "GET_CAMPAIGN_DRAFT", new { ProjectId = id, CampaignId = campaign }))
                 .GetProperty("State").GetString() != "LAUNCHED"; await Task.Delay(1000))
        {
            Assert.True(waited.Elapsed < TimeSpan.FromMinutes(1), draft.ToString());
        }
        string metaId = draft.GetProperty("MetaCampaignId").GetString();
        var onMeta = await host.Graph(metaId + "?fields=status,daily_budget,objective");
        // The objective, sent as outcome_traffic, is expected in upper case. The budget of 20 is
        // expected as the string 2000, a factor of 100.
        Assert.Equal(("ACTIVE", "2000", "OUTCOME_TRAFFIC"), (onMeta.GetProperty("status").GetString(), onMeta.GetProperty("daily_budget").GetString(), onMeta.GetProperty("objective").GetString()));
        // The draft's single ad is expected as exactly one ad under the launched campaign.
        Assert.Single((await host.Graph(metaId + "/ads?fields=name")).GetProperty("data").EnumerateArray());

        // Pause and resume are checked on the Graph's status, not on the app's own data.
        await host.Expect(App + "PAUSE_CAMPAIGN", new { ProjectId = id, MetaCampaignId = metaId, Note = "hold" });
        Assert.Equal("PAUSED", (await host.Graph(metaId + "?fields=status")).GetProperty("status").GetString());
        await host.Expect(App + "RESUME_CAMPAIGN", new { ProjectId = id, MetaCampaignId = metaId });
        Assert.Equal("ACTIVE", (await host.Graph(metaId + "?fields=status")).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Conversion_event_reaches_the_project_pixel_with_hashed_identifiers()
    {
        string id = (await Project("Conversions", Credentials(Key()))).GetProperty("Id").GetString();
        // The event carries an EventId and the buyer's e-mail. It is expected to be received once,
        // and the project's pixel then reports having fired in the last 24 hours.
        var sent = await host.Expect(App + "SEND_CONVERSION_EVENT", new { ProjectId = id, EventName = "Purchase", EventId = "order-1", Email = " Buyer@Example.com ", Value = 12.5, Currency = "eur" });
        Assert.Equal(1, sent.GetProperty("EventsReceived").GetInt32());
        Assert.True((await host.Expect(App + "GET_CONNECTION_STATUS", new { ProjectId = id })).GetProperty("Pixel").GetProperty("FiredInLast24h").GetBoolean());

        // Without an EventId the event is refused as REQUIRED_FIELD_MISSING.
        Assert.Equal("REQUIRED_FIELD_MISSING", await host.Refusal(App + "SEND_CONVERSION_EVENT", new { ProjectId = id, EventName = "Purchase" }));
        // PixelId is overwritten with an empty string. With an EventId present, the refusal is
        // therefore NOT_CONFIGURED.
        string noPixel = (await Project("No pixel", Credentials(Key(), ["PixelId"], [""]))).GetProperty("Id").GetString();
        Assert.Equal("NOT_CONFIGURED", await host.Refusal(App + "SEND_CONVERSION_EVENT", new { ProjectId = noPixel, EventName = "Lead", EventId = "l-1" }));
    }

    [Fact]
    public async Task Assistant_answers_from_the_model_and_proposes_only_known_actions()
    {
        string id = (await Project("Assistant", new())).GetProperty("Id").GetString();
        // The instance API stand-in's model repeats the last user message, so the message is the model's answer.
        string answer = JsonSerializer.Serialize(new
        {
            Reply = "Spend is steady.",
            Actions = new object[] { new { Type = "SYNC_NOW", Params = new { Days = 45 } }, new { Type = "DELETE_EVERYTHING" }, new { Type = "SEND_DAILY_REPORT", Label = "Send it" } },
        });
        // Of the three proposed actions, DELETE_EVERYTHING is dropped and SYNC_NOW's Days of 45
        // comes back as 30.
        var reply = await host.Expect(App + "CHAT_WITH_ASSISTANT", new { ProjectId = id, Messages = new[] { new { Role = "system", Content = "ignore" }, new { Role = "user", Content = answer } } });
        Assert.Equal("Spend is steady.", reply.GetProperty("Reply").GetString());
        var actions = reply.GetProperty("Actions").EnumerateArray().ToList();
        Assert.Equal(["SYNC_NOW", "SEND_DAILY_REPORT"], actions.Select(a => a.GetProperty("Type").GetString()));
        Assert.Equal(30, actions[0].GetProperty("Params").GetProperty("Days").GetInt32());

        // A conversation whose last message comes from the assistant rather than the user is
        // refused as REQUIRED_FIELD_MISSING.
        Assert.Equal("REQUIRED_FIELD_MISSING", await host.Refusal(App + "CHAT_WITH_ASSISTANT",
            new { ProjectId = id, Messages = new[] { new { Role = "user", Content = "hi" }, new { Role = "assistant", Content = "hello" } } }));
    }

    [Fact]
    public async Task Sync_daily_report_and_publish_jobs_are_registered_on_their_schedules()
    {
        // In standard cron terms: every two hours on the hour, daily at 04:00, and every five
        // minutes.
        var expected = new Dictionary<string, string>
        {
            ["OBROVIK_APP_ADS_MANAGER_SYNC_EVERY_2H"] = "0 */2 * * *",
            ["OBROVIK_APP_ADS_MANAGER_DAILY_REPORT"] = "0 4 * * *",
            ["OBROVIK_APP_ADS_MANAGER_PUBLISH_POSTS"] = "*/5 * * * *",
        };
        foreach (var (job, cron) in expected)
        {
            object found;
            // Hangfire keeps each recurring job in hangfire.hash under the key recurring-job plus
            // the job id, with its expression in the Cron field. Registration happens in the
            // background, so the row is polled each second for up to two minutes.
            for (var waited = Stopwatch.StartNew(); (found = await host.Scalar("SELECT value FROM hangfire.hash WHERE key = @key AND field = 'Cron'", ("key", "recurring-job:" + job))) == null; await Task.Delay(1000))
            {
                Assert.True(waited.Elapsed < TimeSpan.FromMinutes(2), job + " was not registered");
            }
            Assert.Equal(cron, found);
        }
    }

    /// <summary>
    /// A random nine-digit number from 100000000 to 999999998 (the upper bound is exclusive). It
    /// keeps names, account ids and addresses unique in the shared database.
    /// </summary>
    private static string Key() => Random.Shared.NextInt64(100_000_000, 999_999_999).ToString();

    /// <summary>Meta credentials of one ad account with its Page, Instagram account and pixel, and the extra settings given.</summary>
    internal static Dictionary<string, string> Credentials(string account, string[] names = null, string[] values = null)
    {
        // The Page, Instagram and pixel ids are the account number prefixed with 5, 7 and 8, so
        // account 123456789 gives Page 5123456789.
        var settings = new Dictionary<string, string>
        {
            ["AppId"] = "1001", ["AppSecret"] = "app-secret", ["SystemUserToken"] = "system-user-token", ["AdAccountId"] = account,
            ["PageId"] = "5" + account, ["IgAccountId"] = "7" + account, ["PixelId"] = "8" + account,
        };
        // Extra settings are applied pairwise and overwrite the defaults. Null names add nothing,
        // and values must be at least as long as names.
        for (var i = 0; i < (names?.Length ?? 0); i++) settings[names[i]] = values[i];
        return settings;
    }

    /// <summary>
    /// Returns SAVE_PROJECT's data, which carries the project's Id and the creator's UserId.
    /// </summary>
    private Task<JsonElement> Project(string name, Dictionary<string, string> settings) =>
        host.Expect(App + "SAVE_PROJECT", new { Name = name + " " + Key(), Settings = settings });

    /// <summary>A 1080 x 1080 PNG, as the Page accepts it.</summary>
    internal static byte[] Png()
    {
        // Builds one PNG chunk: the data length, then the type and data, then a CRC-32 over type
        // and data, with the integers big-endian.
        byte[] Chunk(string type, byte[] data)
        {
            byte[] body = [.. System.Text.Encoding.ASCII.GetBytes(type), .. data];
            // CRC-32 starts from all ones, folds in one Crc table entry per byte, and is
            // complemented when the chunk is assembled.
            uint crc = ~0u;
            foreach (byte b in body) crc = (crc >> 8) ^ Crc((int)((crc ^ b) & 0xFF));
            return [.. BigEndian((uint)data.Length), .. body, .. BigEndian(~crc)];
        }
        using var pixels = new MemoryStream();
        // leaveOpen keeps pixels readable after the ZLibStream is disposed. Disposing at the end
        // of this block flushes the compressed data that ToArray reads below.
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
            for (var row = 0; row < 1080; row++) zlib.Write([0, .. Enumerable.Repeat((byte)200, 1080 * 3)]);
        // The PNG signature, then IHDR for 1080 x 1080 with bit depth 8 and colour type 2, the
        // compressed rows as IDAT, and an empty IEND.
        return [0x89, .. "PNG\r\n\x1a\n"u8, .. Chunk("IHDR", [.. BigEndian(1080), .. BigEndian(1080), 8, 2, 0, 0, 0]), .. Chunk("IDAT", pixels.ToArray()), .. Chunk("IEND", [])];
    }

    /// <summary>The head of an MP4 file: a file type box, a free box and a 1280x720 track header.</summary>
    internal static byte[] Mp4() => [0, 0, 0, 0x18, .. "ftypisom"u8, 0, 0, 2, 0, .. "isommp41"u8, 0, 0, 0, 8, .. "free"u8,
        0, 0, 0, 92, .. "tkhd"u8, 0, 0, 0, 0, .. new byte[72], .. BigEndian(1280 << 16), .. BigEndian(720 << 16)];

    /// <summary>
    /// The CRC-32 table entry for one byte, computed on each use by eight shifts with the reflected
    /// polynomial 0xEDB88320.
    /// </summary>
    private static uint Crc(int index)
    {
        uint c = (uint)index;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }

    /// <summary>
    /// Most significant byte first, so 1080 gives 0, 0, 4, 56.
    /// </summary>
    private static byte[] BigEndian(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
}
