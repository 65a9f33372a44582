/*
 * Stand-in for the Meta Graph API, an ad service that is not rebuilt: a plain in-memory server on
 * 127.0.0.1 answering the calls the Ads Manager and Meta Ads apps make, from what they send.
 * Every path is /{version}/{node}[/{edge}], and every call needs "Authorization: Bearer <token>".
 *   GET    /debug_token?input_token=..   the token: valid when given, a system user's, never
 *                                        expiring, with the scopes META_STUB_SCOPES names.
 *   GET    /{node}?fields=a,b            the node's fields. A node nothing created here (an ad
 *                                        account, Page, Instagram account or pixel) is described
 *                                        from its id; an ad account starts with two campaigns.
 *   GET    /{node}/{edge}                what was created under the node: campaigns (filtering by
 *                                        name), ads, posts, media, thumbnails.
 *   GET    /{act}/insights, /{campaign}/insights
 *                                        daily figures per campaign or ad, or totals per breakdown,
 *                                        worked out from the ids and days asked for.
 *   GET    /{ig}/content_publishing_limit
 *                                        media published in the last 24 hours against a quota.
 *   POST   /{node}/{edge}                creates from the form: campaigns, adsets, adimages,
 *                                        advideos, adcreatives, ads, Page photos/feed/videos (only
 *                                        with the Page's own token), Instagram media containers and
 *                                        media_publish, pixel events.
 *   POST   /{node}                       changes the node's fields (status).
 *   DELETE /{node}                       removes the node.
 * Errors come as Meta's {"error":{...}} body. The address comes from --urls or ASPNETCORE_URLS.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

// Serves Graph-style JSON from one in-memory dictionary of Node records keyed by id, each linked
// by Parent and Edge to the node it was posted under. Nothing is stored anywhere else, so every
// object is gone when the process stops, unlike the Graph API. The GET handlers and the edge POST
// call Seed before they look a node up, so an act_ account and its two campaigns come into being
// on first use.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var scopes = (Environment.GetEnvironmentVariable("META_STUB_SCOPES")
        ?? "ads_management,ads_read,business_management,pages_read_engagement,pages_show_list,pages_manage_posts,instagram_basic,instagram_content_publish")
    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
// Page tokens here are a keyed hash of the page id, not tokens Meta issues. The key is drawn fresh
// at each start, so a Page token from an earlier run is refused on Page posts and deletes.
var key = RandomNumberGenerator.GetBytes(32);
var nodes = new ConcurrentDictionary<string, Node>();
long lastId = 120000000000000;
string NewId() => Interlocked.Increment(ref lastId).ToString(CultureInfo.InvariantCulture);
string Hex(string text, int length) => Convert.ToHexString(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(text)))[..length].ToLowerInvariant();
string PageToken(string pageId) => "EAAPAGE" + Hex("page:" + pageId, 40);
string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss+0000", CultureInfo.InvariantCulture);

IResult Error(int status, int code, string message, string type = "OAuthException", int subcode = 0) => Results.Json(new
{
    error = new Dictionary<string, object?>
    {
        ["message"] = message, ["type"] = type, ["code"] = code,
        ["error_subcode"] = subcode == 0 ? null : subcode, ["fbtrace_id"] = Hex(Guid.NewGuid().ToString(), 16),
    },
}, statusCode: status);

Node Add(string? parent, string edge, Dictionary<string, object?> fields, string? id = null)
{
    var node = new Node(id ?? NewId(), parent, edge, DateTime.UtcNow, fields);
    node.Fields["created_time"] = node.Created.ToString("yyyy-MM-dd'T'HH:mm:ss+0000", CultureInfo.InvariantCulture);
    nodes[node.Id] = node;
    return node;
}

IEnumerable<Node> Children(string parent, string edge) =>
    nodes.Values.Where(node => node.Parent == parent && node.Edge == edge).OrderBy(node => node.Created);

// An ad account seen for the first time already runs two campaigns, named after the account.
void Seed(string account)
{
    if (!account.StartsWith("act_", StringComparison.Ordinal) || nodes.ContainsKey(account)) return;
    var created = DateTime.UtcNow.AddDays(-60);
    nodes[account] = new Node(account, null, "", created, new() { ["name"] = "Ad account " + account[4..] });
    foreach (var (suffix, objective, budgetKey, budget) in new[] { ("Traffic", "OUTCOME_TRAFFIC", "daily_budget", "2500"), ("Leads", "OUTCOME_LEADS", "lifetime_budget", "90000") })
    {
        var campaign = new Node(NewId(), account, "campaigns", created, new()
        {
            ["name"] = $"{account[4..]} {suffix}", ["objective"] = objective, ["status"] = "ACTIVE",
            ["effective_status"] = "ACTIVE", [budgetKey] = budget, ["start_time"] = created.ToString("yyyy-MM-dd'T'HH:mm:ss+0000", CultureInfo.InvariantCulture),
            ["created_time"] = created.ToString("yyyy-MM-dd'T'HH:mm:ss+0000", CultureInfo.InvariantCulture),
        });
        nodes[campaign.Id] = campaign;
    }
}

// What a node nothing created is: its fields follow from its id and the fields asked for.
object? Describe(string id, string field) => field switch
{
    "name" => id.StartsWith("act_", StringComparison.Ordinal) ? "Ad account " + id[4..] : "Account " + id,
    "username" => "account" + id,
    "link" => "https://www.facebook.com/" + id,
    "permalink" or "permalink_url" => "https://www.facebook.com/" + id,
    "access_token" => PageToken(id),
    "picture" => new { data = new { url = $"https://graph.facebook.com/{id}/picture" } },
    "profile_picture_url" => $"https://graph.facebook.com/{id}/picture",
    "currency" => "USD",
    "timezone_name" => "UTC",
    "account_status" => 1,
    "business_name" => "Business " + id,
    "amount_spent" => Children(id, "campaigns").Sum(campaign => Figures(campaign.Id, DateOnly.FromDateTime(DateTime.UtcNow.AddDays(-1))).SpendCents).ToString(CultureInfo.InvariantCulture),
    "spend_cap" => "0",
    "disable_reason" => 0,
    "last_fired_time" => Children(id, "events").Select(node => node.Fields["created_time"]).LastOrDefault(),
    "is_unavailable" => false,
    _ => null,
};

Dictionary<string, object?> View(Node? node, string id, string? fields)
{
    var view = new Dictionary<string, object?> { ["id"] = id };
    foreach (var raw in (fields ?? "name").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    {
        var field = raw.Split('.', '{')[0];
        if (field == "id") continue;
        var value = node?.Fields.GetValueOrDefault(field) ?? (node, field) switch
        {
            ({ Edge: "containers" }, "status_code") => StatusCode(node),
            ({ Edge: "advideos" }, "status") => new { video_status = "ready" },
            _ => Describe(id, field),
        };
        if (value is not null) view[field] = value;
    }
    return view;
}

// A video container is ready a few seconds after it was made; an image container at once.
string StatusCode(Node container) => container.Fields.ContainsKey("published_id") ? "PUBLISHED"
    : container.Fields.GetValueOrDefault("media_type") is "VIDEO" or "REELS" && DateTime.UtcNow - container.Created < TimeSpan.FromSeconds(3) ? "IN_PROGRESS"
    : "FINISHED";

// The figures of one campaign or ad on one day, the same every time they are asked for.
Figures Figures(string id, DateOnly day)
{
    // The figures come from a SHA-256 of the id and day, not from delivery: impressions run from
    // 800 to 4799, clicks are about one in forty plus up to 19, and spend is 150 cents plus 20 to
    // 49 cents per click.
    var hash = SHA256.HashData(Encoding.UTF8.GetBytes(id + "|" + day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
    var impressions = 800 + BitConverter.ToUInt16(hash, 0) % 4000;
    var clicks = impressions / 40 + hash[2] % 20;
    var linkClicks = clicks * 3 / 4;
    return new Figures(impressions, impressions * 4 / 5, clicks, linkClicks, linkClicks * 2 / 3, hash[3] % 6, hash[4] % 4, hash[5] % 3, 150 + clicks * (20 + hash[6] % 30));
}

Dictionary<string, object?> InsightRow(Figures figures, Dictionary<string, object?> keys)
{
    var spend = figures.SpendCents / 100m;
    var row = new Dictionary<string, object?>(keys)
    {
        ["spend"] = spend.ToString("0.00", CultureInfo.InvariantCulture),
        ["impressions"] = figures.Impressions.ToString(CultureInfo.InvariantCulture),
        ["reach"] = figures.Reach.ToString(CultureInfo.InvariantCulture),
        ["clicks"] = figures.Clicks.ToString(CultureInfo.InvariantCulture),
        ["inline_link_clicks"] = figures.LinkClicks.ToString(CultureInfo.InvariantCulture),
        ["ctr"] = (figures.Clicks * 100m / figures.Impressions).ToString("0.######", CultureInfo.InvariantCulture),
        ["cpc"] = (spend / Math.Max(1, figures.Clicks)).ToString("0.######", CultureInfo.InvariantCulture),
        ["cpm"] = (spend * 1000 / figures.Impressions).ToString("0.######", CultureInfo.InvariantCulture),
        ["actions"] = new[]
        {
            new { action_type = "link_click", value = figures.LinkClicks.ToString(CultureInfo.InvariantCulture) },
            new { action_type = "landing_page_view", value = figures.LandingPageViews.ToString(CultureInfo.InvariantCulture) },
            new { action_type = "lead", value = figures.Leads.ToString(CultureInfo.InvariantCulture) },
            new { action_type = "complete_registration", value = figures.Registrations.ToString(CultureInfo.InvariantCulture) },
            new { action_type = "offsite_conversion.fb_pixel_purchase", value = figures.Purchases.ToString(CultureInfo.InvariantCulture) },
        },
        ["action_values"] = new[] { new { action_type = "offsite_conversion.fb_pixel_purchase", value = (figures.Purchases * 49.9m).ToString("0.00", CultureInfo.InvariantCulture) } },
    };
    return row;
}

IEnumerable<Node> AdsOf(string campaignId) => nodes.Values
    .Where(node => node.Edge == "ads" && nodes.TryGetValue(node.Fields.GetValueOrDefault("adset_id") as string ?? "", out var adSet)
                   && adSet.Fields.GetValueOrDefault("campaign_id") as string == campaignId)
    .OrderBy(node => node.Created);

IResult Insights(string node, HttpRequest request)
{
    var query = request.Query;
    var range = JsonDocument.Parse(query["time_range"].FirstOrDefault() ?? "{}").RootElement;
    var until = range.TryGetProperty("until", out var u) && DateOnly.TryParse(u.GetString(), CultureInfo.InvariantCulture, out var untilDay) ? untilDay : DateOnly.FromDateTime(DateTime.UtcNow);
    var since = range.TryGetProperty("since", out var s) && DateOnly.TryParse(s.GetString(), CultureInfo.InvariantCulture, out var sinceDay) ? sinceDay : until.AddDays(-29);
    if (since > until) return Error(400, 100, "Invalid parameter: time_range since is after until", "OAuthException");
    var level = query["level"].FirstOrDefault() ?? "campaign";
    var campaigns = node.StartsWith("act_", StringComparison.Ordinal) ? Children(node, "campaigns").ToList()
        : nodes.TryGetValue(node, out var one) && one.Edge == "campaigns" ? [one] : [];
    var subjects = campaigns.SelectMany(campaign => level == "ad"
        ? AdsOf(campaign.Id).Select(ad => (Id: ad.Id, Keys: new Dictionary<string, object?> { ["campaign_id"] = campaign.Id, ["campaign_name"] = campaign.Fields["name"], ["ad_id"] = ad.Id, ["ad_name"] = ad.Fields.GetValueOrDefault("name"), }, Start: ad.Created))
        : [(Id: campaign.Id, Keys: new Dictionary<string, object?> { ["campaign_id"] = campaign.Id, ["campaign_name"] = campaign.Fields["name"] }, Start: campaign.Created)]).ToList();

    var rows = new List<Dictionary<string, object?>>();
    var breakdowns = query["breakdowns"].FirstOrDefault();
    if (!string.IsNullOrEmpty(breakdowns))
    {
        // Totals over the range, split by each value the breakdown has.
        var values = breakdowns switch
        {
            "country" => new[] { new[] { "US" }, new[] { "GB" }, new[] { "DE" } },
            "age" => [["18-24"], ["25-34"], ["35-44"]],
            _ => [["facebook", "feed"], ["instagram", "stream"]],
        };
        var names = breakdowns.Split(',');
        foreach (var value in values)
        {
            var total = subjects.SelectMany(subject => Days(since, until).Where(day => day.ToDateTime(TimeOnly.MaxValue) >= subject.Start)
                .Select(day => Figures(subject.Id + "|" + string.Join("/", value), day))).Aggregate(new Figures(0, 0, 0, 0, 0, 0, 0, 0, 0), (a, b) => a + b);
            if (total.Impressions == 0) continue;
            var keys = names.Zip(value).ToDictionary(pair => pair.First, pair => (object?)pair.Second);
            keys["date_start"] = since.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            keys["date_stop"] = until.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            rows.Add(InsightRow(total, keys));
        }
        return Results.Json(new { data = rows });
    }
    foreach (var subject in subjects)
        foreach (var day in Days(since, until).Where(day => day.ToDateTime(TimeOnly.MaxValue) >= subject.Start))
        {
            var keys = new Dictionary<string, object?>(subject.Keys)
            {
                ["date_start"] = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["date_stop"] = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            };
            rows.Add(InsightRow(Figures(subject.Id, day), keys));
        }
    return Results.Json(new { data = rows });
}

static IEnumerable<DateOnly> Days(DateOnly since, DateOnly until)
{
    for (var day = since; day <= until; day = day.AddDays(1)) yield return day;
}

string Bearer(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..].Trim() : request.Query["access_token"].FirstOrDefault() ?? "";
}

// Any non-empty token, from the header or the access_token query value, is let through, and only a
// missing one gets error 190. The Graph API also rejects tokens it did not issue and tokens that
// have expired.
app.Use(async (context, next) =>
{
    if (Bearer(context.Request).Length == 0)
    {
        await Error(400, 190, "An active access token must be used to query information about the current user.").ExecuteAsync(context);
        return;
    }
    await next();
});

// Reports any non-empty input_token as a valid, never-expiring system user token with the
// configured scopes, and takes app_id from the caller's own token up to the first '|'. The Graph
// API looks the token up instead.
app.MapGet("/{version}/debug_token", (HttpRequest request) =>
{
    var token = request.Query["input_token"].FirstOrDefault() ?? "";
    var appId = Bearer(request).Split('|')[0];
    return Results.Json(new
    {
        data = new Dictionary<string, object?>
        {
            ["app_id"] = appId, ["type"] = "SYSTEM_USER", ["application"] = "App " + appId,
            ["is_valid"] = token.Length > 0, ["expires_at"] = 0, ["data_access_expires_at"] = 0,
            ["scopes"] = token.Length > 0 ? scopes : Array.Empty<string>(),
        },
    });
});

app.MapGet("/{version}/{node}", (string node, HttpRequest request) =>
{
    Seed(node);
    nodes.TryGetValue(node, out var found);
    // Only an unknown id that contains '_' and does not start with act_ gets the 'does not exist'
    // error. Any other unknown id is answered from Describe, where the Graph API would return that
    // error.
    if (found is null && node.Contains('_') && !node.StartsWith("act_", StringComparison.Ordinal))
        return Error(400, 100, $"Unsupported get request. Object with ID '{node}' does not exist", "GraphMethodException", 33);
    return Results.Json(View(found, node, request.Query["fields"].FirstOrDefault()));
});

app.MapGet("/{version}/{node}/{edge}", (string node, string edge, HttpRequest request) =>
{
    Seed(node);
    var fields = request.Query["fields"].FirstOrDefault();
    switch (edge)
    {
        case "insights":
            return Insights(node, request);
        case "content_publishing_limit":
            var used = Children(node, "media").Count(media => DateTime.UtcNow - media.Created < TimeSpan.FromDays(1));
            return Results.Json(new { data = new[] { new { quota_usage = used, config = new { quota_total = 100, quota_duration = 86400 } } } });
        case "thumbnails":
            return Results.Json(new { data = nodes.ContainsKey(node) ? new[] { new { id = node + "_thumb", uri = $"https://graph.facebook.com/{node}/thumbnail.jpg", is_preferred = true } } : [] });
        case "ads" when !node.StartsWith("act_", StringComparison.Ordinal):
            return Results.Json(new { data = AdsOf(node).Select(ad => View(ad, ad.Id, fields)) });
    }
    var items = edge switch
    {
        "posts" => Children(node, "feed").Concat(Children(node, "photos").Where(photo => photo.Fields.ContainsKey("message"))).Concat(Children(node, "videos")),
        _ => Children(node, edge),
    };
    if (request.Query["filtering"].FirstOrDefault() is { } filtering)
        foreach (var rule in JsonDocument.Parse(filtering).RootElement.EnumerateArray())
        {
            var field = rule.GetProperty("field").GetString()!;
            var value = rule.GetProperty("value").GetString();
            items = items.Where(item => item.Fields.GetValueOrDefault(field) as string == value);
        }
    if (request.Query["since"].FirstOrDefault() is { } since && long.TryParse(since, out var seconds))
        items = items.Where(item => item.Created >= DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime);
    return Results.Json(new { data = items.OrderByDescending(item => item.Created).Select(item => View(item, item.Id, fields)) });
});

app.MapPost("/{version}/{node}/{edge}", async (string node, string edge, HttpRequest request) =>
{
    var form = request.HasFormContentType ? (await request.ReadFormAsync()).ToDictionary(pair => pair.Key, pair => (object?)pair.Value.ToString()) : new();
    string Field(string name) => form.GetValueOrDefault(name) as string ?? "";
    Seed(node);
    var page = !node.StartsWith("act_", StringComparison.Ordinal) && edge is "feed" or "photos" or "videos";
    if (page && Bearer(request) != PageToken(node))
        return Error(403, 200, "(#200) The user hasn't authorized the application to perform this action: a Page access token is required", "OAuthException");
    switch (edge)
    {
        case "campaigns":
            if (Field("name").Length == 0 || Field("objective").Length == 0) return Error(400, 100, "Invalid parameter: name and objective are required");
            form["effective_status"] = Field("status");
            return Results.Json(new { id = Add(node, edge, form).Id });
        case "adsets":
            if (!nodes.TryGetValue(Field("campaign_id"), out var campaign) || campaign.Edge != "campaigns") return Error(400, 100, "Invalid parameter: campaign_id", subcode: 1487);
            form["effective_status"] = Field("status");
            return Results.Json(new { id = Add(node, edge, form).Id });
        case "ads":
            if (!nodes.TryGetValue(Field("adset_id"), out var adSet) || adSet.Edge != "adsets") return Error(400, 100, "Invalid parameter: adset_id");
            var creative = JsonDocument.Parse(Field("creative") is { Length: > 0 } c ? c : "{}").RootElement;
            if (!creative.TryGetProperty("creative_id", out var creativeId) || !nodes.ContainsKey(creativeId.GetString() ?? "")) return Error(400, 100, "Invalid parameter: creative");
            form["configured_status"] = Field("status");
            // An ad sent as ACTIVE stays PENDING_REVIEW until a later POST to the ad sets its
            // status. No review ever moves it on, as Meta's review would.
            form["effective_status"] = Field("status") == "ACTIVE" ? "PENDING_REVIEW" : Field("status");
            return Results.Json(new { id = Add(node, edge, form).Id });
        case "adcreatives":
            if (Field("object_story_spec").Length == 0) return Error(400, 100, "Invalid parameter: object_story_spec");
            return Results.Json(new { id = Add(node, edge, form).Id });
        case "adimages":
            byte[] bytes;
            try { bytes = Convert.FromBase64String(Field("bytes")); } catch (FormatException) { return Error(400, 100, "Invalid parameter: bytes"); }
            if (bytes.Length == 0) return Error(400, 100, "Invalid parameter: bytes");
            var hash = Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant();
            Add(node, edge, new() { ["hash"] = hash, ["bytes"] = bytes.Length.ToString(CultureInfo.InvariantCulture) }, node + ":" + hash);
            return Results.Json(new { images = new Dictionary<string, object> { ["bytes"] = new { hash, url = $"https://graph.facebook.com/{node}/adimages/{hash}" } } });
        case "advideos" or "videos":
            if (Field("file_url").Length == 0) return Error(400, 100, "Invalid parameter: file_url");
            return Results.Json(new { id = Add(node, edge, form).Id });
        case "photos":
            if (Field("url").Length == 0) return Error(400, 324, "Requires upload file");
            if (Field("published") == "false") return Results.Json(new { id = Add(node, edge, form).Id });
            // A published photo is a Page post too, known by its post id.
            var photoId = NewId();
            form["message"] = Field("caption");
            return Results.Json(new { id = photoId, post_id = Add(node, edge, form, node + "_" + photoId).Id });
        case "feed":
            for (var index = 0; form.TryGetValue($"attached_media[{index}]", out var attached); index++)
                if (!nodes.ContainsKey(JsonDocument.Parse(attached as string ?? "{}").RootElement.GetProperty("media_fbid").GetString() ?? ""))
                    return Error(400, 100, $"Invalid parameter: attached_media[{index}]");
            if (Field("message").Length == 0 && Field("link").Length == 0 && !form.ContainsKey("attached_media[0]")) return Error(400, 100, "Invalid parameter: the post is empty");
            return Results.Json(new { id = Add(node, edge, form, node + "_" + NewId()).Id });
        case "media":
            if (Field("image_url").Length == 0 && Field("video_url").Length == 0 && Field("children").Length == 0) return Error(400, 100, "Invalid parameter: image_url, video_url or children is required");
            foreach (var child in Field("children").Split(',', StringSplitOptions.RemoveEmptyEntries))
                if (!nodes.ContainsKey(child)) return Error(400, 100, "Invalid parameter: children");
            form.Remove("caption", out var caption);
            form["container_caption"] = caption;
            return Results.Json(new { id = Add(node, "containers", form).Id });
        case "media_publish":
            if (!nodes.TryGetValue(Field("creation_id"), out var container) || container.Edge != "containers" || container.Parent != node)
                return Error(400, 100, "Invalid parameter: creation_id");
            if (StatusCode(container) != "FINISHED") return Error(400, 9007, "Media ID is not available", "OAuthException", 2207027);
            var media = Add(node, "media", new() { ["caption"] = container.Fields.GetValueOrDefault("container_caption"), ["timestamp"] = Now(), ["media_type"] = container.Fields.GetValueOrDefault("media_type") ?? "IMAGE" });
            container.Fields["published_id"] = media.Id;
            return Results.Json(new { id = media.Id });
        case "events":
            JsonElement events;
            try { events = JsonDocument.Parse(Field("data")).RootElement; } catch (JsonException) { return Error(400, 100, "Invalid parameter: data"); }
            if (events.ValueKind != JsonValueKind.Array || events.GetArrayLength() == 0) return Error(400, 100, "Invalid parameter: data");
            foreach (var item in events.EnumerateArray())
                if (!item.TryGetProperty("event_name", out _) || !item.TryGetProperty("event_time", out _) || !item.TryGetProperty("action_source", out _)
                    || !item.TryGetProperty("user_data", out var userData) || userData.ValueKind != JsonValueKind.Object || !userData.EnumerateObject().Any())
                    return Error(400, 100, "Invalid parameter: each event needs event_name, event_time, action_source and user_data", subcode: 2804003);
            Add(node, edge, form);
            return Results.Json(new { events_received = events.GetArrayLength(), messages = Array.Empty<string>(), fbtrace_id = Hex(Guid.NewGuid().ToString(), 16) });
    }
    return Error(400, 100, $"Unsupported post request. Edge '{edge}' is not known here", "GraphMethodException");
});

app.MapPost("/{version}/{node}", async (string node, HttpRequest request) =>
{
    if (!nodes.TryGetValue(node, out var found)) return Error(400, 100, $"Unsupported post request. Object with ID '{node}' does not exist", "GraphMethodException", 33);
    if (request.HasFormContentType)
        foreach (var pair in await request.ReadFormAsync())
            found.Fields[pair.Key] = pair.Value.ToString();
    // effective_status just copies status here and ignores the parent campaign or ad set. On the
    // Graph API those parents can make it, for example, CAMPAIGN_PAUSED.
    if (found.Fields.GetValueOrDefault("status") is string status) found.Fields["effective_status"] = status;
    return Results.Json(new { success = true });
});

app.MapDelete("/{version}/{node}", (string node, HttpRequest request) =>
{
    if (!nodes.TryGetValue(node, out var found)) return Error(400, 100, $"Unsupported delete request. Object with ID '{node}' does not exist", "GraphMethodException", 33);
    var page = found.Parent is { } owner && found.Edge is "feed" or "photos" or "videos" && !owner.StartsWith("act_", StringComparison.Ordinal);
    if (page && Bearer(request) != PageToken(found.Parent!)) return Error(403, 200, "(#200) A Page access token is required to delete a Page post");
    nodes.TryRemove(node, out _);
    return Results.Json(new { success = true });
});

app.Run();

sealed record Node(string Id, string? Parent, string Edge, DateTime Created, Dictionary<string, object?> Fields);

readonly record struct Figures(int Impressions, int Reach, int Clicks, int LinkClicks, int LandingPageViews, int Leads, int Registrations, int Purchases, long SpendCents)
{
    public static Figures operator +(Figures a, Figures b) => new(a.Impressions + b.Impressions, a.Reach + b.Reach, a.Clicks + b.Clicks,
        a.LinkClicks + b.LinkClicks, a.LandingPageViews + b.LandingPageViews, a.Leads + b.Leads, a.Registrations + b.Registrations,
        a.Purchases + b.Purchases, a.SpendCents + b.SpendCents);
}
