/*
 * Imports a finished Video Studio render into a project and defines small nested helpers used by
 * other parts of the app class. The import first checks the project scope, the drafter and
 * storage, then fetches the render and accepts it only when it is done and of kind FINAL or STILL.
 * If the render already carries a stored media id, that media is linked without any download.
 * Otherwise its HTTPS output URL is downloaded and stored. The nested classes resolve per-target
 * values, build post rows with user names and delivery status, detect project-name clashes, and
 * save delivery state while caching minted media URLs.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager.Interfaces;
using TalteRex.App.AdsManager.Models;

namespace TalteRex.App.AdsManager
{
    public partial class AdsManagerApp : TalteRexAppBase, IAdsManagerApp
    {
        #region Video Studio handoff

        /// <summary>
        /// Imports a completed Video Studio render (FINAL or STILL): links its output media when
        /// the render has one, otherwise downloads the HTTPS output and stores it.
        /// </summary>
        [TalteRexAppFunction(ref_code: AdsManagerAppFunction.IMPORT_VIDEO_STUDIO_RENDER, name: "Import Video Studio Render", description: "Imports a completed Video Studio render as the profile's VIDEO")]
        public async Task<APIResult> ImportVideoStudioRender(dynamic obj)
        {
            // A null read falls back to an empty model, so a missing body is reported below as a
            // missing RenderId.
            ImportVideoStudioRenderModel input = AdsManagerJson.Read<ImportVideoStudioRenderModel>(obj) ?? new ImportVideoStudioRenderModel();
            ProjectScope scope = await RequireProject(input.ProjectId, manage: false);
            await RequireDrafter();
            RequireStorage();

            if (string.IsNullOrWhiteSpace(input.RenderId))
            {
                throw Fail(ErrorCodes.Get().AdsManagerApp().REQUIRED_FIELD_MISSING, nameof(input.RenderId));
            }
            string renderId = input.RenderId.Trim();

            // When the lookup action does not exist, the caller gets a "not available" error
            // instead of the raw failure.
            APIResult render = await RunVideoStudio("OBROVIK_APP_VIDEO_STUDIO_GET_RENDER", new() { ["RenderId"] = renderId });
            if (IsActionMissing(render))
            {
                throw Fail(ErrorCodes.Get().AdsManagerApp().VIDEO_STUDIO_NOT_AVAILABLE, "");
            }
            ThrowUnlessSuccess(render);

            JsonElement item = AdsManagerJson.ToElement(render.Data);
            // Only DONE renders of kind FINAL or STILL pass, so a render that is still running, or
            // a DONE render of any other kind, is rejected as not ready.
            if (AdsManagerJson.Prop(item, "Status") != "DONE" || AdsManagerJson.Prop(item, "Kind") is not ("FINAL" or "STILL"))
            {
                throw Fail(ErrorCodes.Get().AdsManagerApp().RENDER_NOT_READY, "");
            }

            // Math.Min keeps short ids from throwing: for example, RenderId "ab12" gives
            // "video-studio-ab12", while a GUID-length id keeps only its first 8 characters.
            string fileName = $"video-studio-{renderId[..Math.Min(8, renderId.Length)]}";
            // A parseable OutputMediaId means the output is already in storage, so it is linked
            // rather than downloaded.
            if (Guid.TryParse(AdsManagerJson.Prop(item, "OutputMediaId"), out Guid mediaId))
            {
                // STILL maps to a PNG image, and every other accepted kind, which can only be
                // FINAL here, maps to an MP4 video.
                MediaInfo media = AdsManagerJson.Prop(item, "Kind") == "STILL"
                    ? new MediaInfo { Kind = "IMAGE", Format = "PNG", MimeType = "image/png" }
                    : new MediaInfo { Kind = "VIDEO", Format = "MP4", MimeType = "video/mp4" };
                long size = LongProp(item, "OutputSizeBytes");
                SuccessCode mSuccess = SuccessCodes.Get().AdsManagerApp().MEDIA_UPLOADED;
                Dictionary<string, object?> row = await LinkMedia(scope, mediaId, media, size, input.FileName, fileName);
                return mSuccess.GetAPIResult(row);
            }

            // Only absolute https URLs are fetched, so an http or relative link fails here before
            // any download.
            if (!Uri.TryCreate(AdsManagerJson.Prop(item, "OutputUrl"), UriKind.Absolute, out Uri? outputUrl) || outputUrl.Scheme != Uri.UriSchemeHttps)
            {
                throw Fail(ErrorCodes.Get().AdsManagerApp().MEDIA_DOWNLOAD_FAILED, "Video Studio returned no link for this render");
            }
            byte[] bytes = await DownloadMedia(outputUrl);
            SuccessCode success = SuccessCodes.Get().AdsManagerApp().MEDIA_UPLOADED;
            Dictionary<string, object?> link = await StoreMedia(scope, bytes, outputUrl.Host, input.FileName, fileName);
            return success.GetAPIResult(link);
        }
        #endregion

        /// <summary>
        /// Resolves a value per target: a matching override wins over the shared value, and a null
        /// overrides map always gives shared.
        /// </summary>
        private sealed class TargetValues
        {
            public IReadOnlyDictionary<string, string>? overrides;
            public string? shared;

            internal string ValueFor(string target)
            {
                // For example, with overrides {"A":"x"} and shared "y", target "A" gives "x" and
                // target "B" gives "y". An override that is present but blank still wins over
                // shared.
                return overrides == null || !overrides.TryGetValue(target, out string? overWrite) ? shared! : overWrite;
            }

            internal bool HasValue(string target)
            {
                // A whitespace-only value counts as no value.
                return !string.IsNullOrWhiteSpace(ValueFor(target));
            }
        }

        private sealed class PostRowView
        {
            public Dictionary<string, object?>? row;
            public Dictionary<Guid, Dictionary<string, object?>>? users;

            internal Guid GuidOf(string column)
            {
                // A missing or unparseable id gives Guid.Empty instead of null.
                return AdsManagerJson.ToGuid(AdsManagerJson.Get(row, column)) ?? Guid.Empty;
            }

            /// <summary>
            /// Returns null when the column holds no id. An id not found in users still yields a
            /// row, with DisplayName given null.
            /// </summary>
            internal Dictionary<string, object?>? UserOf(string column)
            {
                Guid? id = AdsManagerJson.ToGuid(AdsManagerJson.Get(row, column));
                if (id == null)
                {
                    return null;
                }
                return new Dictionary<string, object?>
                {
                    ["Id"] = id,
                    ["Name"] = DisplayName(users!.GetValueOrDefault(id.Value))
                };
            }

            internal object DeliveryOf(KeyValuePair<string, TargetDelivery> pair)
            {
                return new Dictionary<string, object?>
                {
                    ["Status"] = ShownDeliveryStatus(PostState(row), pair.Value.Status),
                    ["MetaPostId"] = pair.Value.PostId,
                    ["Permalink"] = pair.Value.Permalink,
                    ["Error"] = pair.Value.Error
                };
            }
        }

        private sealed class ProjectNameMatch
        {
            public string? name;
            public bool creating;
            public SaveProjectModel? input;

            /// <summary>
            /// Names are compared after trimming the row's name and ignoring case. When creating,
            /// any same-name row clashes. When editing, a same-name row clashes unless its id
            /// string equals the trimmed input Id, so renaming a project to its own name passes.
            /// </summary>
            internal bool Clashes(Dictionary<string, object?> row)
            {
                if (!string.Equals(Text(row, "Name")?.Trim(), name, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                return creating || RowId(row).ToString() != input!.Id?.ToString();
            }
        }

        private sealed class PostDelivery
        {
            public AdsManagerApp? app;
            public Guid postId;
            public Dictionary<string, TargetDelivery>? delivery;
            public Dictionary<Guid, string>? urls;

            internal async Task Save()
            {
                // The whole delivery map is serialized into the Delivery column on each save.
                await app!.Update("OBROVIK_APP_ADS_MANAGER_POSTS", postId, new Dictionary<string, object?> { ["Delivery"] = AdsManagerJson.Serialize(delivery) });
            }

            /// <summary>
            /// Mints a URL once per media row id and reuses it from urls afterwards. A missing
            /// ObjectKey is passed as an empty string.
            /// </summary>
            internal async Task<string> MediaUrl(Dictionary<string, object?> item)
            {
                Guid id = RowId(item);
                if (!urls!.TryGetValue(id, out string? url))
                {
                    url = await app!.MintMediaUrl(Text(item, "ObjectKey") ?? "");
                    urls[id] = url;
                }
                return url;
            }
        }
    }
}
