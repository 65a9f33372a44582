/*
 * Copies daily ad or campaign performance rows from the ad platform into
 * OBROVIK_APP_META_ADS_INSIGHTS, matched on object id and day, and reads them back through
 * QueryInsights; CampaignView merges a Totals sum with a stored campaign row. AddLiveDetail adds
 * live country, placement and age breakdowns and per-ad review status to a result dictionary, and
 * records platform errors as LiveError instead of failing. UploadMedia reads bytes from an HTTPS
 * link that IsPrivateHost has cleared, or from base64. It then identifies the format from the
 * bytes with Sniff, applies a size cap per kind, stores the object and records a media row.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using TalteRex.App.MetaAds.Constants;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.MetaAds.Interfaces;
using TalteRex.App.AdsManager.Meta;
using TalteRex.App.AdsManager.Models;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.App.MetaAds;

public partial class MetaAdsApp : TalteRexAppBase, IMetaAdsApp
{
    // Insights upsert: one row per object+day, the remote day wins
    private async Task<int> SyncInsights(MetaClient client, ProjectScope project,
            string level, DateOnly since, DateOnly until)
    {
        // Asks for a daily breakdown (time_increment 1) over the inclusive since to until range at
        // the given level, so each returned row stands for one object on one day.
        var remote = await client.GetAll(client.Credentials.AdAccountId + "/insights",
            new Dictionary<string, string>
            {
                ["level"] = level,
                ["time_range"] = JsonSerializer.Serialize(new { since = MetaClient.Day(since), until = MetaClient.Day(until) }),
                ["time_increment"] = "1",
                ["fields"] = InsightFields,
                ["limit"] = "500"
            });
        // QueryInsights widens the window by a day on each side, so the lookup also holds
        // neighbouring days that no in-range remote row will hit.
        var local = await QueryInsights(project, level, since, until);
        // Keys use the same Key format as the remote loop. When several local rows share a key,
        // only the first row's id is kept, so only that row gets updated.
        var existing = local.GroupBy(row => Key(Text(row, "MetaId"),
                MetaAdsJson.ToDate(MetaAdsJson.Get(row, "Day"))))
            .ToDictionary(group => group.Key, group => RowId(group.First()));
        // A single timestamp for the whole pass, so every row written here shares the same
        // FetchedAt.
        var fetchedAt = DateTime.UtcNow;
        foreach (var wire in remote)
        {
            // At ad level the object id comes from ad_id, otherwise from campaign_id. A row
            // missing the id or a parseable date_start is skipped but still counted in the
            // returned total.
            var metaId = MetaAdsJson.Prop(wire, level == "ad" ? "ad_id" : "campaign_id");
            var day = ParseDay(MetaAdsJson.Prop(wire, "date_start"));
            if (metaId == null || day == null)
            {
                continue;
            }

            // The day is stored as midnight UTC. Key formats only the date part, so remote and
            // local rows for the same day produce the same key.
            var stamp = day.Value.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
            // These arrays feed the conversion columns. The raw actions JSON is also stored, so
            // action types without their own column stay available.
            var actions = MetaAdsJson.Array(wire, "actions");
            var values = MetaAdsJson.Array(wire, "action_values");
            var fields = new Dictionary<string, object>
            {
                ["Project"] = project.Id,
                ["Level"] = level,
                ["MetaId"] = metaId,
                ["MetaCampaignId"] = MetaAdsJson.Prop(wire, "campaign_id"),
                ["Name"] = MetaAdsJson.Prop(wire, level == "ad" ? "ad_name" : "campaign_name"),
                ["Day"] = stamp,
                ["Spend"] = MetaAdsJson.ToDecimal(MetaAdsJson.Prop(wire, "spend")),
                ["Impressions"] = MetaAdsJson.ToLong(MetaAdsJson.Prop(wire, "impressions")),
                ["Reach"] = MetaAdsJson.ToLong(MetaAdsJson.Prop(wire, "reach")),
                ["Clicks"] = MetaAdsJson.ToLong(MetaAdsJson.Prop(wire, "clicks")),
                ["Ctr"] = MetaAdsJson.ToDecimal(MetaAdsJson.Prop(wire, "ctr")),
                ["Cpc"] = MetaAdsJson.ToDecimal(MetaAdsJson.Prop(wire, "cpc")),
                ["Cpm"] = MetaAdsJson.ToDecimal(MetaAdsJson.Prop(wire, "cpm")),
                ["LinkClicks"] = MetaAdsJson.ToLong(MetaAdsJson.Prop(wire, "inline_link_clicks")),
                ["LandingPageViews"] = SumActions(actions, MetaActionTypes.LandingPageView),
                ["Leads"] = SumActions(actions, MetaActionTypes.Lead),
                ["Registrations"] = SumActions(actions, MetaActionTypes.Registration),
                ["Purchases"] = SumActions(actions, MetaActionTypes.Purchase),
                ["PurchaseValue"] = SumActionValues(values, MetaActionTypes.Purchase),
                ["Actions"] = wire.TryGetProperty("actions", out var raw) ? raw.GetRawText() : null,
                ["FetchedAt"] = fetchedAt,
            };
            // The lookup is not refreshed after an insert, so a second remote row with the same id
            // and day in one pass is inserted again.
            if (existing.TryGetValue(Key(metaId, stamp), out var id))
            {
                await Update("OBROVIK_APP_META_ADS_INSIGHTS", id, fields);
            }
            else
            {
                await Insert("OBROVIK_APP_META_ADS_INSIGHTS", fields);
            }
        }

        // Counts every remote row, including those skipped for a missing id or day.
        return remote.Count;
    }

    /// <summary>
    /// For id 42 the key is "42|" followed by the day as yyyy-MM-dd. A null id gives a key starting
    /// with the pipe, and a null day leaves the date part empty.
    /// </summary>
    private static string Key(string? metaId, DateTime? day) => $"{metaId}|{day:yyyy-MM-dd}";

    /// <summary>
    /// Keeps the actions whose action_type matches any of the given types, ignoring case, and
    /// returns the largest value, not their total. Matching values 3 and 5 give 5; no match gives
    /// 0.
    /// </summary>
    private static long SumActions(List<JsonElement> actions, string[] types) => actions
        .Where(action => types.Contains(MetaAdsJson.Prop(action, "action_type"), StringComparer.OrdinalIgnoreCase))
        .Select(action => MetaAdsJson.ToLong(MetaAdsJson.Prop(action, "value"))).DefaultIfEmpty(0L).Max();

    /// <summary>
    /// Same selection as SumActions over action_values in decimals: the largest matching value, or
    /// 0 when none match.
    /// </summary>
    private static decimal SumActionValues(List<JsonElement> values, string[] types) => values
        .Where(action => types.Contains(MetaAdsJson.Prop(action, "action_type"), StringComparer.OrdinalIgnoreCase))
        .Select(action => MetaAdsJson.ToDecimal(MetaAdsJson.Prop(action, "value"))).DefaultIfEmpty(0m).Max();

    /// <summary>
    /// All live calls share one try block. When one throws partway, the keys already written stay
    /// in result and LiveError is added beside them. With neither bound given, end is today in the
    /// account's timezone and start is 29 days earlier, a 30-day inclusive window.
    /// </summary>
    private async Task AddLiveDetail(Dictionary<string, object?> result, ProjectScope project,
            string metaCampaignId, DateOnly? since, DateOnly? until)
    {
        MetaClient client;
        string range;
        try
        {
            // Only MetaApiException and MetaAdsResultException are caught below; any other
            // exception escapes to the caller.
            client = RequireClient(project);
            // Takes the project's first ad account row. With none, TodayIn gets null and the day
            // is taken in UTC.
            var account = (await Query("OBROVIK_APP_META_ADS_AD_ACCOUNTS", new List<DatabaseQuerySearchItem> { InProject(project) })).FirstOrDefault();
            var today = TodayIn(account == null ? null : Text(account, "Timezone"));
            var end = until ?? today;
            var start = since ?? end.AddDays(-29);
            range = JsonSerializer.Serialize(new { since = MetaClient.Day(start), until = MetaClient.Day(end) });
            // Detail reads client and range, so both must be assigned before this first call.
            result["ByCountry"] = await Detail("country");
            result["ByPlacement"] = await Detail("publisher_platform,platform_position");
            result["ByAge"] = await Detail("age");

            // Ads are requested with a page limit of 100 and produce one review entry each.
            var ads = await client.GetAll(metaCampaignId + "/ads", new Dictionary<string, string>
            {
                ["fields"] = "id,name,effective_status,configured_status,ad_review_feedback",
                ["limit"] = "100",
            });
            // ReviewFeedback is converted with ToClr when the ad has that property, otherwise it
            // is null.
            result["AdReview"] = ads.Select(ad => (Dictionary<string, object?>)new Dictionary<string, object?>
            {
                ["MetaAdId"] = MetaAdsJson.Prop(ad, "id"),
                ["Name"] = MetaAdsJson.Prop(ad, "name"),
                ["EffectiveStatus"] = MetaAdsJson.Prop(ad, "effective_status"),
                ["ConfiguredStatus"] = MetaAdsJson.Prop(ad, "configured_status"),
                ["ReviewFeedback"] = ad.TryGetProperty("ad_review_feedback", out var feedback)
                    ? MetaAdsJson.ToClr(feedback) : null,
            }).ToList();
        }
        catch (MetaApiException ex)
        {
            // Platform errors supply their Display text; result errors at the next catch supply
            // their Result message.
            result["LiveError"] = ex.Display;
        }
        catch (MetaAdsResultException ex)
        {
            result["LiveError"] = ex.Result.Message;
        }

        async Task<List<Dictionary<string, object?>>> Detail(string breakdowns) =>
            (await client.GetAll(metaCampaignId + "/insights", new Dictionary<string, string>
            {
                ["level"] = "campaign",
                ["time_range"] = range,
                ["fields"] = "spend,impressions,inline_link_clicks,clicks",
                ["breakdowns"] = breakdowns,
            })).Select(row => (Dictionary<string, object?>)MetaAdsJson.ToClr(row)!).ToList();
    }

    /// <summary>
    /// Both bounds are widened by one day. For since D and until E, rows from D-1 at midnight
    /// through E+1 at midnight match. A null bound adds no condition, and the default null
    /// metaCampaignId means every campaign.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> QueryInsights(ProjectScope project, string level,
            DateOnly? since, DateOnly? until, string metaCampaignId = null!)
    {
        var conditions = new List<DatabaseQuerySearchItem> { InProject(project), Eq("Level", level) };
        if (since != null)
        {
            conditions.Add(Cmp("Day", AttributeCondition.GreaterThan,
                since.Value.AddDays(-1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc)));
        }

        if (until != null)
        {
            conditions.Add(Cmp("Day", AttributeCondition.LessThan,
                until.Value.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc)));
        }

        if (metaCampaignId != null)
        {
            conditions.Add(Eq("MetaCampaignId", metaCampaignId));
        }

        return Query("OBROVIK_APP_META_ADS_INSIGHTS", conditions);
    }

    /// <summary>
    /// Starts from the Totals view built for the campaign's objective and then adds the stored
    /// campaign columns. Objective is written after ToView, so the campaign row's value is what
    /// ends up in the view.
    /// </summary>
    private static Dictionary<string, object?> CampaignView(Dictionary<string, object?> campaign, Totals sum)
    {
        var view = sum.ToView(Text(campaign, "Objective"));
        view["Id"] = RowId(campaign);
        view["MetaCampaignId"] = Text(campaign, "MetaCampaignId");
        view["Name"] = Text(campaign, "Name");
        view["Objective"] = Text(campaign, "Objective");
        view["Status"] = Text(campaign, "Status");
        view["MetaStatus"] = Text(campaign, "MetaStatus");
        view["Origin"] = Text(campaign, "Origin");
        view["BudgetType"] = Text(campaign, "BudgetType");
        // Checked first so a missing budget stays null instead of passing through ToDecimal.
        view["BudgetMinorUnits"] = MetaAdsJson.Get(campaign, "BudgetMinorUnits") == null
            ? null : MetaAdsJson.ToDecimal(MetaAdsJson.Get(campaign, "BudgetMinorUnits"));
        view["Currency"] = Text(campaign, "Currency");
        view["StartAt"] = MetaAdsJson.ToDate(MetaAdsJson.Get(campaign, "StartAt"));
        view["EndAt"] = MetaAdsJson.ToDate(MetaAdsJson.Get(campaign, "EndAt"));
        view["LastSyncedAt"] = MetaAdsJson.ToDate(MetaAdsJson.Get(campaign, "LastSyncedAt"));
        return view;
    }

    /// <summary>
    /// Accepts only yyyy-MM-dd after trimming, in the invariant culture. Null or any other shape
    /// returns null, which makes SyncInsights skip the row.
    /// </summary>
    private static DateOnly? ParseDay(string? value) => DateOnly.TryParseExact(value?.Trim(), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var day)
        ? day : null;

    /// <summary>
    /// Converts the current UTC time into the zone and keeps only the date, so the day can differ
    /// from the UTC date.
    /// </summary>
    private static DateOnly TodayIn(string? timezone) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Zone(timezone)));

    /// <summary>
    /// A blank id or any exception during the lookup falls back to UTC.
    /// </summary>
    private static TimeZoneInfo Zone(string? timezone)
    {
        if (!string.IsNullOrWhiteSpace(timezone))
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(timezone);
            }
            catch (Exception)
            {
                // unknown id: fall through
            }
        }

        return TimeZoneInfo.Utc;
    }

    /// <summary>
    /// Project and drafter checks run before the storage check, and all three run before any
    /// download. A null input becomes an empty model and ends in REQUIRED_FIELD_MISSING.
    /// </summary>
    public Task<APIResult> UploadMedia(object obj) =>
        Run(nameof(UploadMedia), async () =>
        {
            var input = MetaAdsJson.Read<UploadMediaModel>(obj) ?? new UploadMediaModel();
            var project = await RequireProject(input.ProjectId, manage: false);
            await RequireDrafter();
            if (!_componentContext.IsProviderAvailable(TalteRexProviderType.Object_Storage))
            {
                throw Fail(ErrorCodes.Get().MetaAdsApp().STORAGE_NOT_AVAILABLE);
            }

            var (bytes, sourceHost) = await ReadMediaBytes(input);
            // Bytes that match no known header are refused whatever the link or file name says.
            var info = Sniff(bytes) ?? throw Fail(ErrorCodes.Get().MetaAdsApp().MEDIA_FORMAT_NOT_SUPPORTED);
            // Video is capped at 104857600 bytes and everything else at 10485760. The message
            // divides by 1048576 to show 100 MB or 10 MB. The check runs after the whole body is
            // already in memory.
            var budget = info.Kind == "VIDEO" ? 104857600L : 10485760L;
            if (bytes.Length > budget)
            {
                throw Fail(ErrorCodes.Get().MetaAdsApp().MEDIA_TOO_LARGE, (budget / (1024 * 1024)) + " MB");
            }

            // Without a file name, the stored key plus the lowercased format is used, such as
            // key.jpeg. A given name keeps only its last path segment, so directory parts are
            // dropped.
            var key = await StoreObject(bytes, info.MimeType);
            var fileName = string.IsNullOrWhiteSpace(input.FileName)
                ? key + "." + info.Format.ToLowerInvariant()
                : Path.GetFileName(input.FileName.Trim());
            // Names longer than 200 characters are cut to 200. Sha256 is the lowercase hex hash of
            // the exact bytes stored.
            var id = await Insert("OBROVIK_APP_META_ADS_POST_MEDIA", new Dictionary<string, object?>
            {
                ["Project"] = project.Id,
                ["ObjectKey"] = key,
                ["FileName"] = fileName.Length <= 200 ? fileName : fileName[..200],
                ["Kind"] = info.Kind,
                ["Format"] = info.Format,
                ["MimeType"] = info.MimeType,
                ["Width"] = info.Width,
                ["Height"] = info.Height,
                ["SizeBytes"] = bytes.Length,
                ["Sha256"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant(),
                ["SourceHost"] = sourceHost,
            }, userId: project.UserId);
            // Reads the row back by id so the returned view shows stored values rather than the
            // input.
            var row = (await Query("OBROVIK_APP_META_ADS_POST_MEDIA", new List<DatabaseQuerySearchItem> { Eq("Id", id) })).First();
            return SuccessCodes.Get().MetaAdsApp().MEDIA_UPLOADED.GetAPIResult(MediaView(row));
        });

    // accepts Url xor ContentBase64; data URIs are stripped so the field can hold a pasted browser value as-is
    private async Task<(byte[] Bytes, string SourceHost)> ReadMediaBytes(UploadMediaModel input)
    {
        // Url is checked first, so when both fields are set the base64 content is ignored.
        if (!string.IsNullOrWhiteSpace(input.Url))
        {
            // https-only plus a private-address refusal; the HTTP provider permits only allowed hosts
            if (!Uri.TryCreate(input.Url.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                // Relative links and any scheme other than https fail here.
                throw Fail(ErrorCodes.Get().MetaAdsApp().DATA_NOT_VALID, nameof(UploadMediaModel.Url));
            }

            // Runs before any request is made and returns the same error as a bad scheme.
            if (await IsPrivateHost(uri.Host))
            {
                throw Fail(ErrorCodes.Get().MetaAdsApp().DATA_NOT_VALID, nameof(UploadMediaModel.Url));
            }

            HttpClientResponse response;
            try
            {
                // An UnauthorizedAccessException from the provider becomes a message about allowed
                // hosts; other exceptions pass their own message on.
                response = await _componentContext.Http.GetAsync(uri.ToString());
            }
            catch (UnauthorizedAccessException)
            {
                throw Fail(ErrorCodes.Get().MetaAdsApp().MEDIA_DOWNLOAD_FAILED, uri.Host + " is not on the allowed hosts; upload the file itself instead");
            }
            catch (Exception ex)
            {
                throw Fail(ErrorCodes.Get().MetaAdsApp().MEDIA_DOWNLOAD_FAILED, ex.Message);
            }

            // A non-success status or an empty body fails and reports the status code.
            if (!response.IsSuccessStatusCode || response.ContentBytes.Length == 0)
            {
                throw Fail(ErrorCodes.Get().MetaAdsApp().MEDIA_DOWNLOAD_FAILED, "HTTP " + response.StatusCode);
            }

            // The host is kept as SourceHost on the media row.
            return (response.ContentBytes, uri.Host);
        }

        if (!string.IsNullOrWhiteSpace(input.ContentBase64))
        {
            // The prefix is dropped only when the value starts with data: and holds a comma, so
            // "data:image/png;base64,AAAA" becomes "AAAA". Plain base64 is decoded as given.
            var payload = input.ContentBase64.Trim();
            var comma = payload.IndexOf(',');
            if (payload.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0)
            {
                payload = payload[(comma + 1)..];
            }

            try
            {
                // Inline content has no source host, so SourceHost is stored as null.
                return (Convert.FromBase64String(payload), null!);
            }
            catch (FormatException)
            {
                throw Fail(ErrorCodes.Get().MetaAdsApp().DATA_NOT_VALID, nameof(UploadMediaModel.ContentBase64));
            }
        }

        // Reached only when both fields are blank, and the error names Url.
        throw Fail(ErrorCodes.Get().MetaAdsApp().REQUIRED_FIELD_MISSING, nameof(UploadMediaModel.Url));
    }

    // refuses loopback/link-local/private targets;
    // DNS failure counts as unsafe (treat as hostile until it resolves to something reachable)
    private static async Task<bool> IsPrivateHost(string host)
    {
        // A literal IP skips DNS. Only SocketException is caught, and every resolved address is
        // checked; one private address, or none at all, refuses the host.
        IPAddress[] addresses;
        try
        {
            addresses = IPAddress.TryParse(host, out var literal)
                ? [literal]
                : await Dns.GetHostAddressesAsync(host);
        }
        catch (System.Net.Sockets.SocketException)
        {
            return true;
        }

        return addresses.Length == 0 || addresses.Any(address =>
        {
            // IPv6 loopback, link-local, site-local and unique-local addresses are refused before
            // any IPv4 check.
            if (IPAddress.IsLoopback(address) || address.IsIPv6LinkLocal || address.IsIPv6SiteLocal
                || address.IsIPv6UniqueLocal)
            {
                return true;
            }

            // Mapped addresses are unwrapped so the IPv4 ranges below apply to them too.
            if (address.IsIPv4MappedToIPv6)
            {
                address = address.MapToIPv4();
            }

            // Any other IPv6 address counts as public.
            if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                return false;
            }

            // Refuses first octet 10, 127 or 0, plus 172 with a second octet of 16 to 31, 192.168,
            // 169.254 and 100 with 64 to 127. A first octet of 100 with a second of 70 is refused;
            // a second of 63 is not.
            var octets = address.GetAddressBytes();
            return octets[0] == 10 || octets[0] == 127 || octets[0] == 0
                || (octets[0] == 172 && octets[1] >= 16 && octets[1] <= 31)
                || (octets[0] == 192 && octets[1] == 168)
                || (octets[0] == 169 && octets[1] == 254)
                || (octets[0] == 100 && octets[1] >= 64 && octets[1] <= 127);
        });
    }

    // magic bytes identify the format, never the URL extension or the declared mime; reads only
    // header fields (frame dimensions, tkhd delivery dimensions), nothing is decoded
    [SuppressMessage("Style", "IDE0046:Convert to conditional expression", Justification = "Imitates C# code.")]
    private static MediaInfo? Sniff(byte[] bytes)
    {
        // Signatures are tried in order JPEG, PNG, ISO BMFF, and the first match wins. Each length
        // guard comes before the bytes it reads, so short input falls through to null.
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
        {
            var (width, height) = JpegSize(bytes);
            return new MediaInfo { Kind = "IMAGE", Format = "JPEG",
                MimeType = "image/jpeg", Width = width, Height = height, SizeBytes = bytes.Length };
        }

        // Width and height are read big-endian from bytes 16 to 19 and 20 to 23, which the length
        // guard of 24 keeps in range.
        if (bytes.Length >= 24 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
        {
            var width = (bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19];
            var height = (bytes[20] << 24) | (bytes[21] << 16) | (bytes[22] << 8) | bytes[23];
            return new MediaInfo { Kind = "IMAGE", Format = "PNG",
                MimeType = "image/png", Width = width, Height = height, SizeBytes = bytes.Length };
        }

        // ISO BMFF: "ftyp" at offset 4, brand at 8
        if (bytes.Length >= 12 && bytes[4] == 0x66 && bytes[5] == 0x74 && bytes[6] == 0x79 && bytes[7] == 0x70)
        {
            // Only the brand "qt  " yields MOV; every other brand is reported as MP4.
            var quicktime = Encoding.ASCII.GetString(bytes, 8, 4) == "qt  ";
            var (width, height) = Mp4Size(bytes);
            return new MediaInfo { Kind = "VIDEO", Format = quicktime ? "MOV" : "MP4",
                MimeType = quicktime ? "video/quicktime" : "video/mp4", Width = width, Height = height, SizeBytes = bytes.Length };
        }

        return null;
    }

    /// <summary>
    /// Walks the segments from offset 2, past the start marker. Non-marker bytes advance by one.
    /// The loop guard keeps bytes up to i+8 readable for the frame header read below.
    /// </summary>
    private static (int? Width, int? Height) JpegSize(byte[] b)
    {
        var i = 2;
        while (i + 9 < b.Length)
        {
            if (b[i] != 0xFF)
            {
                i++;
                continue;
            }

            var marker = b[i + 1];
            if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7) || marker == 0xFF)
            {
                // A repeated marker byte advances one, so the next byte is read as the marker;
                // standalone markers have no length and advance two.
                i += marker == 0xFF ? 1 : 2;
                continue;
            }

            // The big-endian length counts its own two bytes, so the next marker sits at i + 2 +
            // length.
            var length = (b[i + 2] << 8) | b[i + 3];
            // Markers in this range, apart from the three excluded ones, are treated as frame
            // headers. Height is read at i+5 and width at i+7, and they are returned as (width,
            // height).
            if ((marker >= 0xC0 && marker <= 0xCF) && marker is not 0xC4 and not 0xC8 and not 0xCC)
            {
                return ((b[i + 7] << 8) | b[i + 8], (b[i + 5] << 8) | b[i + 6]);
            }

            // A length under 2 would not move past the segment, so the walk stops and the image is
            // accepted with null dimensions.
            if (length < 2)
            {
                break;
            }

            i += 2 + length;
        }

        return (null, null);
    }

    /// <summary>
    /// Checks each tkhd box that IndexOf finds, in order, and the loop stops once it returns a
    /// value not above zero. If no track yields a size, width and height stay null.
    /// </summary>
    private static (int? Width, int? Height) Mp4Size(byte[] b)
    {
        int? width = null, height = null;
        // v0/v1 tkhd keeps 32-bit fixed point at the end - playback size, not stored size, which the
        // video encoder may have padded
        for (var tkhd = IndexOfAscii(b, "tkhd", 0); tkhd > 0 && tkhd + 4 < b.Length; tkhd = IndexOfAscii(b, "tkhd", tkhd + 4))
        {
            var version = b[tkhd + 4];
            // The version byte follows the box type. The size fields sit 88 bytes past it for
            // version 1 and 76 for version 0.
            var offset = tkhd + 4 + (version == 1 ? 88 : 76);
            if (offset + 8 > b.Length)
            {
                // A box too close to the end is skipped, and the search goes on after it.
                continue;
            }

            // The 16.16 fixed-point value is shifted right by 16 to keep the integer part, so
            // bytes 07 80 00 00 give 1920.
            var w = ((b[offset] << 24) | (b[offset + 1] << 16) | (b[offset + 2] << 8) | b[offset + 3]) >> 16;
            var h = ((b[offset + 4] << 24) | (b[offset + 5] << 16) | (b[offset + 6] << 8) | b[offset + 7]) >> 16;
            // A track with zero width or height is skipped and the next tkhd is tried.
            if (w > 0 && h > 0)
            {
                return (w, h);
            }
        }

        return (width, height);
    }
}
