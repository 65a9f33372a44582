using System.Security.Cryptography;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Media;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager.Models;

namespace TalteRex.App.AdsManager;

// Reads the renders of the video-studio component and turns a chosen one into a
// project media asset.
public partial class AdsManagerApp
{
    public Task<APIResult> ListVideoStudioRenders(object obj) =>
        Run(nameof(ListVideoStudioRenders), async () =>
        {
            ListVideoStudioRendersModel input =
                AdsManagerJson.Read<ListVideoStudioRendersModel>(obj) ?? new();
            await RequireProject(input.ProjectId, false);

            // No studio project chosen: offer the list of studio projects, so the
            // picker can fill its selector.
            if (string.IsNullOrWhiteSpace(input.StudioProjectId))
            {
                APIResult listResult = await RunVideoStudio(
                    "OBROVIK_APP_VIDEO_STUDIO_LIST_PROJECTS", []);
                if (IsActionMissing(listResult))
                    return AdsManagerAppSuccessCodeExtension.AdsManagerApp(SuccessCodes.Get())
                        .VIDEO_STUDIO_RENDERS_LOADED.GetAPIResult(new
                        {
                            Available = false,
                            Projects = new List<object>(),
                        });

                ThrowUnlessSuccess(listResult);
                return AdsManagerAppSuccessCodeExtension.AdsManagerApp(SuccessCodes.Get())
                    .VIDEO_STUDIO_RENDERS_LOADED.GetAPIResult(new
                    {
                        Available = true,
                        Projects = AdsManagerJson.Array(
                                AdsManagerJson.ToElement(listResult.Data), "Projects")
                            .Select(project => (object)new
                            {
                                Id = AdsManagerJson.Prop(project, "Id"),
                                Name = AdsManagerJson.Prop(project, "Name"),
                            })
                            .ToList(),
                    });
            }

            APIResult result = await RunVideoStudio("OBROVIK_APP_VIDEO_STUDIO_LIST_RENDERS",
                new Dictionary<string, object?>
                {
                    ["ProjectId"] = input.StudioProjectId.Trim(),
                    ["Limit"] = 50,
                });
            if (IsActionMissing(result))
                throw Fail(AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get())
                    .VIDEO_STUDIO_NOT_AVAILABLE);
            ThrowUnlessSuccess(result);

            JsonElement items = AdsManagerJson.ToElement(result.Data);
            var renders = (items.ValueKind == JsonValueKind.Array
                    ? items.EnumerateArray().ToList()
                    : [])
                .Where(render =>
                    AdsManagerJson.Prop(render, "Status") == "DONE" &&
                    AdsManagerJson.Prop(render, "Kind") is "FINAL" or "STILL")
                .Select(render => (object)new
                {
                    Id = AdsManagerJson.Prop(render, "Id"),
                    Kind = AdsManagerJson.Prop(render, "Kind"),
                    CreatedOn = AdsManagerJson.Prop(render, "CreatedOn"),
                    OutputUrl = AdsManagerJson.Prop(render, "OutputUrl"),
                    PosterUrl = AdsManagerJson.Prop(render, "PosterUrl"),
                })
                .ToList();
            return AdsManagerAppSuccessCodeExtension.AdsManagerApp(SuccessCodes.Get())
                .VIDEO_STUDIO_RENDERS_LOADED.GetAPIResult(new { Available = true, Renders = renders });
        });

#if false // repeat: the build takes ImportVideoStudioRender from AdsManagerApp.VideoStudioImport.cs
    public Task<APIResult> ImportVideoStudioRender(object obj) =>
        Run(nameof(ImportVideoStudioRender), async () =>
        {
            ImportVideoStudioRenderModel input = AdsManagerJson.Read<ImportVideoStudioRenderModel>(obj)
                ?? throw Required(nameof(ImportVideoStudioRenderModel.RenderId));
            ProjectScope project = await RequireProject(input.ProjectId, AppProviders.CanPost());

            APIResult found = await RunVideoStudio("OBROVIK_APP_VIDEO_STUDIO_GET_RENDER",
                new Dictionary<string, object?>
                {
                    ["ProjectId"] = input.StudioProjectId?.Trim(),
                    ["RenderId"] = input.RenderId.Trim(),
                });
            JsonElement render = found.Success
                ? AdsManagerJson.ToElement(found.Data) : default;
            ThrowUnlessSuccess(found);

            string outputUrl = AdsManagerJson.Prop(render, "OutputUrl")?.Trim() ?? "";
            string sourceHost = FileHostGuard.HostFrom(outputUrl) ?? throw Fail(
                AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).VIDEO_STUDIO_OUTPUT_NOT_AVAILABLE);
            byte[] bytes = await DownloadMedia(new Uri(outputUrl));
            MediaInfo info = Sniff(bytes) ?? throw Fail(
                AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).MEDIA_FORMAT_NOT_SUPPORTED);
            long limit = info.Kind == "VIDEO"
                ? AppProviders.MaxVideoBytes : AppProviders.MaxImageBytes;
            if (bytes.Length > limit) throw Fail(
                AdsManagerAppErrorCodeExtension.AdsManagerApp(ErrorCodes.Get()).MEDIA_TOO_LARGE, $"{limit / 1048576} MB");

            string objectKey = await StoreObject(project, bytes, info.MimeType);
            string kind = AdsManagerJson.Prop(render, "Kind") ?? info.Kind;
            string title = kind == "STILL" ? "Video Studio thumbnail" : "Video Studio render";
            Guid id = await Insert(Collections.Media, new Dictionary<string, object?>
            {
                ["Project"] = project.Id,
                ["ObjectKey"] = objectKey,
                ["FileName"] = title,
                ["Kind"] = info.Kind,
                ["Format"] = info.Format,
                ["MimeType"] = info.MimeType,
                ["Width"] = info.Width,
                ["Height"] = info.Height,
                ["SizeBytes"] = bytes.Length,
                ["Sha256"] = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                ["SourceHost"] = sourceHost,
            }, project.UserId);
            Dictionary<string, object?> media = (await Query(Collections.Media,
                [Eq(Fields.Id, id)])).First();
            return await MediaViewWithLink(media);
        });
#endif
}
