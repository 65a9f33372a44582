/*
 * Launches a drafted campaign on Meta in steps and undoes a failed launch, as part of the ads
 * manager app. Each Meta object (ad set, image hash, video, creative, ad) is saved on its database
 * row right after Meta returns the id. A later launch call therefore reads MetaImageHash or
 * MetaVideoId from the ad row and does not upload that media again. Video creatives need Meta to
 * finish processing first, so ReadyVideoThumbnail throws LaunchWaitException until the video is
 * ready or the processing limit has passed. RollBackLaunch deletes what it can on Meta, removes
 * the ad and ad set rows, marks the campaign FAILED and writes an audit entry; UploadMedia links a
 * library file or stores raw bytes.
 */
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager.Interfaces;
using TalteRex.App.AdsManager.Meta;
using TalteRex.App.AdsManager.Models;
using Microsoft.Extensions.Logging;
using Json = TalteRex.App.AdsManager.Helpers.AdsManagerJson;

namespace TalteRex.App.AdsManager;

public partial class AdsManagerApp : TalteRexAppBase, IAdsManagerApp
{
    /// The ad set's name: the draft's name and its countries, clipped to 200 characters.
    private static string AdSetName(CampaignDraftSpec draft)
    {
        // For example, name "Spring" with countries ["DE","FR"] gives "Spring – DE, FR"; null
        // countries give "Spring – " with nothing after the dash.
        var name = $"{draft.Name} – {string.Join(", ", draft.Countries ?? [])}";
        return name.Length <= 200 ? name : name[..200];
    }

    /// <summary>
    /// Posts one ad set under the given Meta campaign and stores the returned id and ACTIVE on the
    /// ad set row. The name comes from the row's Name field, not from AdSetName. start and end are
    /// the launch window; now decides whether the start is still ahead.
    /// </summary>
    private async Task<string> CreateMetaAdSet(MetaClient client, CampaignSettings settings, Dictionary<string, object> adSet, string metaCampaignId, CampaignDraftSpec draft, DateTime? start, DateTime? end, DateTime now)
    {
        // A draft with no objective is launched as OUTCOME_TRAFFIC, and that value also picks the
        // optimization goal, destination and pixel below.
        var objective = draft.Objective ?? "OUTCOME_TRAFFIC";
        
        // Missing ages default to 18–65 and a null country list becomes an empty list. Advantage
        // audience is set to 0 so the audience is not widened automatically.
        var targeting = new Dictionary<string, object?>
        {
            ["geo_locations"] = new Dictionary<string, object?> { ["countries"] = draft.Countries ?? new List<string>() },
            ["age_min"] = draft.AgeMin ?? 18,
            ["age_max"] = draft.AgeMax ?? 65,
            ["targeting_automation"] = new { advantage_audience = 0 }
        };
        // Only the exact values "MALE" (1) and "FEMALE" (2) add a genders key; any other value,
        // null included, sends no gender filter.
        if (draft.Gender is "MALE" or "FEMALE")
        {
            targeting["genders"] = new[] { draft.Gender == "MALE" ? 1 : 2 };
        }
        // A null or empty platform list leaves publisher_platforms out; otherwise each name is
        // lowercased, e.g. "Facebook" becomes "facebook".
        if ((draft.Platforms ?? []).Count > 0)
        {
            targeting["publisher_platforms"] = draft.Platforms!.Select(p => p.ToLowerInvariant()).ToList();
        }

        // Every value sent to Meta is a string, so targeting goes as serialized JSON text. The ad
        // set is created ACTIVE.
        var adSetParams = new Dictionary<string, string>
        {
            ["name"] = Text(adSet, "Name")!,
            ["campaign_id"] = metaCampaignId,
            ["billing_event"] = "IMPRESSIONS",
            ["optimization_goal"] = CampaignObjectives.OptimizationGoal(objective),
            ["targeting"] = JsonSerializer.Serialize(targeting),
            ["status"] = "ACTIVE",
        };
        // Every objective except OUTCOME_AWARENESS sends traffic to a website.
        if (objective != "OUTCOME_AWARENESS")
        {
            adSetParams["destination_type"] = "WEBSITE";
        }
        // Pixel objectives promote the account's pixel with the draft's conversion event as the
        // custom event type.
        if (CampaignObjectives.UsesPixel(objective))
        {
            adSetParams["promoted_object"] = JsonSerializer.Serialize(
                new { pixel_id = settings.PixelId, custom_event_type = draft.ConversionEvent });
        }
        // A start at or before now is left out, so the ad set begins at once; only a future start
        // is sent.
        if (start is { } startIn && startIn > now)
        {
            adSetParams["start_time"] = MetaTime(startIn);
        }
        // An end time is sent whenever one is given, with no check against now.
        if (end is { } endIn)
        {
            adSetParams["end_time"] = MetaTime(endIn);
        }

        var response = await client.PostOnce($"{client.Credentials.AdAccountId}/adsets", adSetParams);
        // A response without an id is treated as a failed call, and the row is left without a Meta
        // id.
        var id = Json.Prop(response, "id") ?? throw new MetaApiException("Meta created no ad set id");
        await Update("OBROVIK_APP_ADS_MANAGER_AD_SETS", RowId(adSet), new Dictionary<string, object?> { ["MetaAdSetId"] = id, ["MetaStatus"] = "ACTIVE" });
        return id;
    }

    /// The ad row for one drafted ad, creating it on first sight.
    private async Task<Dictionary<string, object>> EnsureAdRow(ProjectScope project, Guid campaignRowId, Guid adSetRowId, int ordinal, CampaignDraftAd ad)
    {
        // Looks up the ad by campaign and ordinal only, so an ordinal is unique within the whole
        // campaign. A row without an ordinal reads as -1 and never matches ordinal 0 or above.
        var existing = (await Query("OBROVIK_APP_ADS_MANAGER_ADS", [InProject(project), Eq("CampaignId", campaignRowId)], null))
            .FirstOrDefault(row => Json.ToInt(Json.Get(row, "Ordinal"), -1) == ordinal);
        if (existing is not null)
        {
            return existing;
        }

        var id = await Insert("OBROVIK_APP_ADS_MANAGER_ADS", new Dictionary<string, object?>
        {
            ["Project"] = project.Id,
            ["CampaignId"] = campaignRowId,
            ["AdSetId"] = adSetRowId,
            ["Ordinal"] = ordinal,
            ["AssetId"] = Guid.TryParse(ad.MediaId, out var assetId) ? assetId : null,
            ["Name"] = ad.Name,
            ["PrimaryText"] = ad.PrimaryText,
            ["Headline"] = ad.Headline,
            ["Description"] = ad.Description,
            ["CtaType"] = ad.CallToAction,
            ["LinkUrl"] = ad.LinkUrl,
            ["Utm"] = ad.UrlTags is null ? null : Json.Serialize(new { UrlTags = ad.UrlTags }),
        });
        // The row is read back so the caller gets the same shape as a found row, including Id.
        return (await Query("OBROVIK_APP_ADS_MANAGER_ADS", [Eq("Id", id)], null)).First();
    }

    /// Builds the Meta creative for one ad — a link with an uploaded image, or an uploaded video — and returns
    /// its Meta id.
    private async Task<string> CreateMetaCreative(MetaClient client, CampaignSettings settings, Dictionary<string, object> adRow, CampaignDraftSpec draft, CampaignDraftAd ad, Dictionary<string, object>? file)
    {
        // Only a file whose Kind is exactly "VIDEO" takes the video path; every other file goes
        // the image route.
        var isVideo = Text(file, "Kind") == "VIDEO";
        // Without a chosen call to action the button defaults to LEARN_MORE, always linking to the
        // ad's URL.
        var callToAction = new { type = ad.CallToAction ?? "LEARN_MORE", value = new { link = ad.LinkUrl } };
        var story = new Dictionary<string, object?> { ["page_id"] = settings.PageId };
        // An empty Instagram account id leaves the creative on the Facebook page alone.
        if (settings.IgAccountId.Length > 0)
        {
            story["instagram_user_id"] = settings.IgAccountId;
        }

        if (isVideo)
        {
            // A video id already saved on the row is reused, so a later launch call only checks
            // processing and does not upload again.
            var videoId = Text(adRow, "MetaVideoId") ?? await UploadAdVideo(client, adRow, file!);
            // This throws while Meta is still processing, which stops the creative before it is
            // posted.
            var thumbnail = await ReadyVideoThumbnail(client, videoId, adRow);
            var videoData = new Dictionary<string, object?>
            {
                ["video_id"] = videoId,
                ["image_url"] = thumbnail,
                ["message"] = ad.PrimaryText,
                ["call_to_action"] = callToAction,
            };
            if (ad.Headline is not null)
            {
                videoData["title"] = ad.Headline;
            }
            if (ad.Description is not null)
            {
                videoData["link_description"] = ad.Description;
            }
            story["video_data"] = videoData;
        }
        else
        {
            // The same reuse applies to images: a stored hash skips the byte upload.
            var hash = Text(adRow, "MetaImageHash")
                ?? await UploadAdImage(client, adRow, file!);

            var linkData = new Dictionary<string, object?>
            {
                ["link"] = ad.LinkUrl,
                ["message"] = ad.PrimaryText,
                ["image_hash"] = hash,
                ["call_to_action"] = callToAction,
            };
            if (ad.Headline is not null)
            {
                linkData["name"] = ad.Headline;
            }
            if (ad.Description is not null)
            {
                linkData["description"] = ad.Description;
            }
            story["link_data"] = linkData;
        }

        var parameters = new Dictionary<string, string>
        {
            ["name"] = $"{draft.Name} – {ad.Name ?? $"Ad {Json.ToInt(Json.Get(adRow, "Ordinal"), 0) + 1}"}",
            ["object_story_spec"] = JsonSerializer.Serialize(story),
        };
        if (ad.UrlTags is not null)
        {
            parameters["url_tags"] = ad.UrlTags;
        }

        var response = await client.PostOnce($"{client.Credentials.AdAccountId}/adcreatives", parameters);
        var id = Json.Prop(response, "id") ?? throw new MetaApiException("Meta created no creative id");

        // RollBackLaunch reads MetaCreativeId from ad rows to delete the creative on Meta, so it
        // is saved as soon as Meta returns it.
        await Update("OBROVIK_APP_ADS_MANAGER_ADS", RowId(adRow), new Dictionary<string, object?> { ["MetaCreativeId"] = id });
        return id;
    }

    private async Task CreateMetaAd(MetaClient client, Dictionary<string, object> adRow, string metaAdSetId, string creativeId, CampaignDraftAd ad, int ordinal)
    {
        // The fallback ad name uses the same ordinal+1 numbering as the creative name.
        var response = await client.PostOnce($"{client.Credentials.AdAccountId}/ads", new Dictionary<string, string>
        {
            ["name"] = ad.Name ?? $"Ad {ordinal + 1}",
            ["adset_id"] = metaAdSetId,
            ["creative"] = JsonSerializer.Serialize(new { creative_id = creativeId }),
            ["status"] = "ACTIVE",
        });

        var metaAdId = Json.Prop(response, "id")
            ?? throw new MetaApiException("Meta created no ad id");
        // A new ad is saved as ACTIVE and PENDING_REVIEW.
        await Update("OBROVIK_APP_ADS_MANAGER_ADS", RowId(adRow), new Dictionary<string, object?> { ["MetaAdId"] = metaAdId, ["MetaStatus"] = "ACTIVE", ["ReviewStatus"] = "PENDING_REVIEW" });
    }

    private async Task<string> UploadAdImage(MetaClient client, Dictionary<string, object> adRow, Dictionary<string, object> file)
    {
        // The file's ObjectKey is what gets minted into a URL; a missing key passes an empty
        // string.
        var bytes = await ReadMintedMedia(Text(file, "ObjectKey") ?? "");
        var response = await client.Post($"{client.Credentials.AdAccountId}/adimages", new Dictionary<string, string>
        {
            ["bytes"] = Convert.ToBase64String(bytes),
        });

        // Meta answers with an "images" object keyed per upload; the first entry that has a hash
        // is taken. A missing or non-object "images" gives no hash.
        var hash = response.TryGetProperty("images", out var images) && images.ValueKind == JsonValueKind.Object
            ? images.EnumerateObject().Select(image => Json.Prop(image.Value, "hash")).FirstOrDefault(value => value is not null)
            : null;
        if (hash is null)
        {
            throw new MetaApiException("Meta returned no image hash");
        }

        await Update("OBROVIK_APP_ADS_MANAGER_ADS", RowId(adRow), new Dictionary<string, object?> { ["MetaImageHash"] = hash });
        return hash;
    }

    /// The bytes of a media file, read from the URL minted for it.
    private async Task<byte[]> ReadMintedMedia(string mediaId)
    {
        // The bytes come from an HTTP GET on a freshly minted URL, not from direct storage access.
        var url = await MintMediaUrl(mediaId);
        HttpClientResponse response;
        try
        {
            response = await _componentContext.Http.GetAsync(url);
        }
        catch (UnauthorizedAccessException)
        {
            // An UnauthorizedAccessException from the HTTP call is reported as the host not being
            // allowed, naming the host when the URL parses.
            var host = Uri.TryCreate(url, UriKind.Absolute, out var parsed) ? parsed.Host : "the media host";
            throw Fail(ErrorCodes.Get().AdsManagerApp().MEDIA_DOWNLOAD_FAILED, $"{host} is not on the allowed hosts");
        }

        // An empty body counts as a failed download even when the status is a success.
        if (!response.IsSuccessStatusCode || response.ContentBytes.Length == 0)
        {
            throw Fail(ErrorCodes.Get().AdsManagerApp().MEDIA_DOWNLOAD_FAILED, $"HTTP {response.StatusCode}");
        }

        return response.ContentBytes;
    }

    /// Hands Meta a minted URL to the ad's video and records the Meta video id.
    private async Task<string> UploadAdVideo(MetaClient client, Dictionary<string, object> adRow, Dictionary<string, object> file)
    {
        // Video bytes are not sent; Meta fetches the file itself from the minted URL.
        var url = await MintMediaUrl(Text(file, "ObjectKey") ?? "");
        var response = await client.PostOnce($"{client.Credentials.AdAccountId}/advideos", new Dictionary<string, string>
        {
            ["file_url"] = url,
            ["name"] = Text(file, "FileName")!,
        });

        var id = Json.Prop(response, "id") ?? throw new MetaApiException("Meta created no video id");
        await Update("OBROVIK_APP_ADS_MANAGER_ADS", RowId(adRow), new Dictionary<string, object?> { ["MetaVideoId"] = id });
        return id;
    }

    /// The thumbnail URL Meta made for an uploaded video, the preferred one first. While Meta is still processing
    /// the video the launch waits, until the processing limit has passed.
    private async Task<string> ReadyVideoThumbnail(MetaClient client, string videoId, Dictionary<string, object> adRow)
    {
        var status = await client.Get(videoId, new Dictionary<string, string> { ["fields"] = "status" });
        // A response without a status object gives a null video_status, which counts as not ready.
        var videoStatus = status.TryGetProperty("status", out var details) ? Json.Prop(details, "video_status") : null;

        if (videoStatus == "error")
        {
            throw new MetaApiException("Meta could not process the ad video");
        }
        if (videoStatus != "ready")
        {
            // Elapsed time is measured from the row's UpdatedOn, else CreatedOn. With neither, it
            // falls back to now, so the elapsed time is zero and the launch keeps waiting.
            var since = Json.ToDate(Json.Get(adRow, "UpdatedOn")) ?? Json.ToDate(Json.Get(adRow, "CreatedOn")) ?? DateTime.UtcNow;
            // Past the limit, the video error becomes final; inside it, the launch only waits.
            if (DateTime.UtcNow - since > CampaignRules.VideoProcessingLimit)
            {
                throw new MetaApiException("Meta was still processing the ad video after an hour");
            }
            throw new LaunchWaitException("Waiting for Meta to process the ad video");
        }

        var thumbnails = await client.GetAll($"{videoId}/thumbnails", new Dictionary<string, string> { ["fields"] = "uri,is_preferred" }, 1);
        // Sorting on the preferred flag puts is_preferred true first, and the rest keep Meta's
        // order. Thumbnails without a uri are skipped; if none has one, the launch waits.
        return thumbnails
            .OrderByDescending(thumb => thumb.TryGetProperty("is_preferred", out var flag) && flag.ValueKind == JsonValueKind.True)
            .Select(thumb => Json.Prop(thumb, "uri"))
            .FirstOrDefault(uri => uri is not null)
            ?? throw new LaunchWaitException("Waiting for Meta to make the video's thumbnail");
    }

    /// Undoes a failed launch: deletes the campaign and creatives made on Meta, drops the campaign's ad and ad set
    /// rows and marks the campaign FAILED, naming whatever Meta kept.
    private async Task RollBackLaunch(ProjectScope project, Guid campaignRowId, MetaClient? client, string reason)
    {
        // Leftovers collects what could not be removed, and that list is added to the shown
        // failure reason.
        var leftovers = new List<string>();
        try
        {
            var row = (await Query("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", [InProject(project), Eq("Id", campaignRowId)], null)).FirstOrDefault();
            var ads = await Query("OBROVIK_APP_ADS_MANAGER_ADS", [InProject(project), Eq("CampaignId", campaignRowId)], null);
            var adSets = await Query("OBROVIK_APP_ADS_MANAGER_AD_SETS", [InProject(project), Eq("CampaignId", campaignRowId)], null);

            // Without a passed client one is requested. If that fails, nothing on Meta is deleted
            // and only the database clean-up runs.
            if (client is null)
            {
                try
                {
                    client = RequireClient(project);
                }
                catch (AdsManagerResultException)
                {
                }
            }

            var metaCampaignId = row is null ? null : Text(row, "MetaCampaignId");
            // Only a failed campaign delete is named in leftovers, by its Meta id.
            if (client is not null && metaCampaignId is not null && !await TryDeleteMeta(client, metaCampaignId))
            {
                leftovers.Add($"the paused campaign {metaCampaignId}");
            }

            // Ads with no saved creative id are skipped, and each creative is deleted one at a
            // time.
            foreach (var creativeId in ads.Select(ad => Text(ad, "MetaCreativeId")).Where(id => id is not null).Select(id => id!))
            {
                if (client is not null)
                {
                    await TryDeleteMeta(client, creativeId);
                }
            }

            // Ad rows are deleted before ad set rows.
            foreach (var (collection, id) in ads.Select(ad => ("OBROVIK_APP_ADS_MANAGER_ADS", RowId(ad)))
                         .Concat(adSets.Select(adSet => ("OBROVIK_APP_ADS_MANAGER_AD_SETS", RowId(adSet)))))
            {
                await Db(Actions.Get().Provider().Database().DeleteRecordById, new DeleteRecordByIdModel { Collection = collection, Id = id });
            }
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "[AdsManager] Rolling back campaign {Campaign} failed", campaignRowId);
            // Any error in the steps above stops the clean-up at that point and adds a general
            // note pointing to the log.
            leftovers.Add("some of its Meta objects (see the log)");
        }

        // For example, reason "Meta rejected the ad" and a kept campaign 123 give "Meta rejected
        // the ad. Not removed from Meta: the paused campaign 123; delete it in Meta Ads Manager".
        var shown = leftovers.Count == 0
            ? reason
            : $"{reason}. Not removed from Meta: {string.Join(", ", leftovers)}; delete it in Meta Ads Manager";
        try
        {
            // The campaign's Meta ids and statuses are cleared, and LaunchAttempts and
            // NextAttemptAt are reset.
            await Update("OBROVIK_APP_ADS_MANAGER_CAMPAIGNS", campaignRowId, new Dictionary<string, object?>
            {
                ["State"] = "FAILED",
                ["FailureReason"] = shown,
                ["MetaCampaignId"] = null,
                ["MetaStatus"] = null,
                ["Status"] = null,
                ["LaunchAttempts"] = 0,
                ["NextAttemptAt"] = null,
            });
        }
        catch (Exception exception)
        {
            // A failed save is only logged, so the audit entry below is still written.
            _logger.LogError(exception, "[AdsManager] Marking campaign {Campaign} failed did not save", campaignRowId);
        }

        // The audit records the move from LAUNCHING to FAILED with the same text the campaign
        // shows.
        await AuditCampaign(project.Id, campaignRowId, "LAUNCH_FAILED", "LAUNCHING", "FAILED", null, Guid.Empty, shown);
    }

    /// Deletes one Meta object, reporting rather than throwing when Meta refuses.
    private async Task<bool> TryDeleteMeta(MetaClient client, string id)
    {
        // Returns true when the delete call completes. Any exception is logged as a warning and
        // returns false, so one refused delete does not stop the roll-back.
        try
        {
            await client.Delete(id);
            return true;
        }
        catch (Exception exception)
        {
            _logger.LogWarning("[AdsManager] Deleting Meta object {Id} during roll-back failed: {Message}", id, exception.Message);
            return false;
        }
    }

    public Task<APIResult> UploadMedia(object obj) => Run(nameof(UploadMedia), async () =>
    {
        // Input that cannot be read becomes an empty model, so the project and role checks below
        // still run and reject it.
        var input = Json.Read<UploadMediaModel>(obj) ?? new UploadMediaModel();
        var project = await RequireProject(input.ProjectId, false);
        await RequireDrafter();
        // Project, drafter role and storage are checked before any media is read.
        RequireStorage();

        if (!string.IsNullOrWhiteSpace(input.MediaId))
        {
            // A file already in the library: its id is passed instead of the bytes
            var (id, record) = await ReadLibraryRecord(input.MediaId, project.UserId);
            // Library records name their fields in different ways, so the name and type are each
            // taken from the first field present.
            var name = Json.Prop(record, "Name") ?? Json.Prop(record, "FileName") ?? Json.Prop(record, "Title") ?? "";
            var type = Json.Prop(record, "MimeType") ?? Json.Prop(record, "ContentType") ?? Json.Prop(record, "Type");
            // A type that cannot be worked out from the name and MIME type is rejected as an
            // unsupported format.
            var info = InfoFromName(name, type) ?? throw Fail(ErrorCodes.Get().AdsManagerApp().MEDIA_FORMAT_NOT_SUPPORTED, "");

            return SuccessCodes.Get().AdsManagerApp().MEDIA_UPLOADED.GetAPIResult(
                await LinkMedia(project, id, info, LongProp(record, "Size", "SizeBytes", "FileSize"), string.IsNullOrWhiteSpace(input.FileName) ? Blank(name) : input.FileName, null));
        }

        // Without a MediaId, the bytes come from the input and are stored as new media.
        var (bytes, extension) = await MediaBytes(input);
        return SuccessCodes.Get().AdsManagerApp().MEDIA_UPLOADED.GetAPIResult(
            await StoreMedia(project, bytes, extension, input.FileName, null));
    });
}
