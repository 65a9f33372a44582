/*
 * Reads a project's posting rules from its stored settings, keeps a post's delivery record and
 * media links while it is published, and sends a lead's conversion event to the project's pixel.
 */
using System.Globalization;
using TalteRex.Abstractions.Core;
using TalteRex.App.AdsManager;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Meta;
using TalteRex.App.MetaAds.Constants;

namespace TalteRex.App.MetaAds;

public partial class MetaAdsApp
{
    /// <summary>What a publish attempt on one target resolved to.</summary>
    private enum PublishOutcome
    {
        Done,
        Waiting
    }

    /// <summary>
    /// Posting rules of one project. QuietHours reads "HH:mm-HH:mm"; an unknown time zone reads as
    /// UTC; AllowedTargets keeps the known targets it names, or all of them when it names none.
    /// </summary>
    private PostingSettings ReadPostingSettings(Guid projectId)
    {
        Dictionary<string, string> settings = ReadProjectSettings(projectId);
        List<string> targets = Setting(MetaAdsProjectFields.AllowedTargets, settings)
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(target => target.ToUpperInvariant())
            .Where(PostTargets.All.Contains)
            .Distinct()
            .ToList();
        string[] quiet = Setting(MetaAdsProjectFields.QuietHours, settings).Split('-', StringSplitOptions.TrimEntries);
        TimeOnly? QuietAt(int index) => quiet.Length == 2 && TimeOnly.TryParseExact(quiet[index], "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out TimeOnly at) ? at : null;
        TimeZoneInfo zone = Zone(Setting(MetaAdsProjectFields.PostingTimezone, settings));

        return new PostingSettings
        {
            PageId = Setting(MetaAdsProjectFields.PageId, settings),
            IgAccountId = Setting(MetaAdsProjectFields.IgAccountId, settings),
            TimeZone = zone,
            TimeZoneName = zone.Id,
            AllowedTargets = targets.Count > 0 ? targets : PostTargets.All.ToList(),
            MaxPostsPerDay = int.TryParse(Setting(MetaAdsProjectFields.MaxPostsPerDay, settings), NumberStyles.Integer, CultureInfo.InvariantCulture, out int max) && max > 0 ? max : null,
            QuietStart = QuietAt(0) is { } start && QuietAt(1) is not null ? start : null,
            QuietEnd = QuietAt(0) is not null && QuietAt(1) is { } end ? end : null,
            ApproverEmails = SplitEmails(Setting(MetaAdsProjectFields.ApproverEmails, settings)),
            AllowSelfApproval = bool.TryParse(Setting(MetaAdsProjectFields.AllowSelfApproval, settings), out bool self) && self,
        };
    }

    /// <summary>Whether an insight row's Day lies within from..to, both included.</summary>
    private static bool InWindow(Dictionary<string, object?> row, DateOnly from, DateOnly to) =>
        MetaAdsJson.ToDate(MetaAdsJson.Get(row, "Day")) is { } day && DateOnly.FromDateTime(day) >= from && DateOnly.FromDateTime(day) <= to;

    /// <summary>Writes the whole delivery map of a post.</summary>
    private Task SaveDelivery(Guid postId, Dictionary<string, TargetDelivery> delivery) =>
        Update(MetaAdsCollections.Posts, postId, new Dictionary<string, object?> { ["Delivery"] = MetaAdsJson.Serialize(delivery) });

    /// <summary>A media row's download link, minted once per row for one publishing pass.</summary>
    private async Task<string> MediaUrl(Dictionary<string, object?> item, Dictionary<Guid, string> urls)
    {
        Guid id = RowId(item);
        if (!urls.TryGetValue(id, out string? url))
        {
            url = await MintMediaUrl(Text(item, "ObjectKey") ?? "");
            urls[id] = url;
        }
        return url;
    }

    /// <summary>A lead of the project; a lead of another project is not found.</summary>
    private async Task<Dictionary<string, object?>> RequireLead(string? leadId, Guid projectId)
    {
        if (!Guid.TryParse(leadId, out Guid id)) throw Fail(ErrorCodes.Get().MetaAdsApp().REQUIRED_FIELD_MISSING, "LeadId");
        return (await Query(MetaAdsCollections.Leads, [Eq("Id", id), Eq("Project", projectId)])).FirstOrDefault()
            ?? throw Fail(ErrorCodes.Get().MetaAdsApp().LEAD_NOT_FOUND, leadId!);
    }

    /// <summary>
    /// Sends one server-side event for the lead to the project's pixel: the saved click and browser
    /// ids as they are, the e-mail, phone and lead id hashed. The lead id is the event id, so Meta
    /// counts a repeated send once.
    /// </summary>
    private async Task<Dictionary<string, object?>> PushLeadEvent(MetaClient client, Dictionary<string, object?> lead, string? eventName)
    {
        if (string.IsNullOrWhiteSpace(client.Credentials.PixelId)) throw Fail(ErrorCodes.Get().MetaAdsApp().NOT_CONFIGURED, "PixelId");
        var userData = new Dictionary<string, object?>
        {
            ["em"] = HashList(Text(lead, "Email")?.ToLowerInvariant()),
            ["ph"] = HashList(new string((Text(lead, "Phone") ?? "").Where(char.IsDigit).ToArray())),
            ["external_id"] = HashList(RowId(lead).ToString()),
            ["fbc"] = Blank(Text(lead, "FbClickId")),
            ["fbp"] = Blank(Text(lead, "FbBrowserId")),
        }.Where(pair => pair.Value != null).ToDictionary(pair => pair.Key, pair => pair.Value);
        var conversion = new Dictionary<string, object?>
        {
            ["event_name"] = Blank(eventName) ?? "Lead",
            ["event_time"] = new DateTimeOffset(MetaAdsJson.ToDate(MetaAdsJson.Get(lead, "CreatedOn")) ?? DateTime.UtcNow).ToUnixTimeSeconds(),
            ["event_id"] = RowId(lead).ToString(),
            ["action_source"] = "website",
            ["user_data"] = userData,
        };
        var response = await client.Post(client.Credentials.PixelId + "/events", new Dictionary<string, string>
        {
            ["data"] = MetaAdsJson.Serialize(new[] { conversion }),
        });
        return new Dictionary<string, object?>
        {
            ["EventsReceived"] = response.TryGetProperty("events_received", out var received) && received.TryGetInt32(out int count) ? count : 0,
            ["FbTraceId"] = MetaAdsJson.Prop(response, "fbtrace_id"),
        };
    }
}
