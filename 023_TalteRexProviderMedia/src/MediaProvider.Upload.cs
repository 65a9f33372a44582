/*
 * Uploads one file through a media plugin and then stores its media record. The request model is
 * checked first, along with the file and the optional folder. The media source comes from the
 * model, or from the provider's configured default plugin. The user id comes from the
 * authentication action, and the media type is either taken from the model or looked up by content
 * type. A draft record goes to the plugin whose code matches the source, and the dictionary the
 * plugin returns is what gets written: an update of the row with the given MediaId, or an insert
 * when there is none.
 */
using Microsoft.AspNetCore.Http;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Media;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Provider.Media.Extensions;
using TalteRex.Provider.Media.Models;

namespace TalteRex.Provider.Media;

public partial class MediaProvider : TalteRexProviderBase, IMediaProvider
{
    /// <summary>
    /// formFiles is not inspected here and reaches the plugin unchanged; only formFile decides
    /// whether there is anything to upload.
    /// </summary>
    public async Task<APIResult> UploadMedia(object obj, IFormFile? formFile, List<IFormFile> formFiles)
    {
        try
        {
            UploadMediaToFolderModel? model = ActionHelper.DeserializeSingleValue<UploadMediaToFolderModel>(obj);
            Guid? mediaId = model?.MediaId;
            Guid? folderId = NullIfEmpty(model?.FolderId);
            HttpContext? httpContext = _httpContextAccessor.HttpContext;

            // A missing model, a missing file and a zero-length file all return NO_FILE_PROVIDED,
            // before any config, user or plugin lookup runs.
            if (model is null || formFile is null || formFile.Length <= 0)
            {
                return MediaErrorCodesExtension.Media(ErrorCodes.Get()).NO_FILE_PROVIDED.GetAPIResult();
            }

            // The folder is checked before the plugin's UploadFile is called, so a request naming
            // a missing folder ends here without an upload.
            if (folderId.HasValue && await GetFolderRecord(folderId.Value) is null)
            {
                return MediaFolderErrorCodesExtension.MediaFolders(ErrorCodes.Get()).FOLDER_NOT_FOUND.GetAPIResult();
            }

            string? selectedMediaSource = model.MediaSource?.ToString();
            // An empty or whitespace source falls back to the configured default plugin code. The
            // config call's awaited object is cast to string, so a non-string value throws
            // InvalidCastException and ends in the generic error below.
            if (string.IsNullOrWhiteSpace(selectedMediaSource))
            {
                selectedMediaSource = (string?)await ((Task<object>)_componentContext.Config.GetConfig(
                    GetCode(),
                    ProviderOBROVIKConfigurationExtension.Provider(OBROVIKConfiguration.Get()).Media().MediaProviderDefaultPlugin)).ConfigureAwait(false);
            }

            // userId stays Guid.Empty when the authentication action fails or returns no data, and
            // that value is what the insert below records. Without an HttpContext an empty
            // ClaimsPrincipal is sent.
            Guid userId = Guid.Empty;
            TalteRexComponentActionRequest userIdActionRequest = new()
            {
                Action = ProviderActionsExtension.Provider(Actions.Get()).Authentication().GetUserId,
                Data = new GetUserIdModel
                {
                    User = httpContext?.User ?? new System.Security.Claims.ClaimsPrincipal()
                }
            };
            APIResult userIdResult = await _componentContext.Actions.RunAction(userIdActionRequest);
            if (userIdResult.Success && userIdResult.Data is not null)
            {
                // This unboxing throws when Data is not a Guid, which the generic catch turns into
                // a GENERIC result.
                userId = (Guid)userIdResult.Data;
            }

            // A non-empty MediaType from the model wins; otherwise the type is looked up from the
            // file's content type.
            Guid? mediaTypeId = model.MediaType is not null && model.MediaType != Guid.Empty
                ? model.MediaType
                : await GetMediaType(formFile.ContentType.ToString());

            // A failed lookup leaves mediaTypeId null: the record then stores Guid.Empty, while
            // the upload request below gets the null.
            Guid actualMediaTypeId = mediaTypeId.GetValueOrDefault();
            string title = model.Title ?? string.Empty;
            // A blank title is replaced with GetFileNameWithoutExtension applied to the model's
            // FileName.
            if (string.IsNullOrWhiteSpace(title))
            {
                title = GetFileNameWithoutExtension(model.FileName);
            }
            // Draft row handed to the plugin. Only the dictionary the plugin returns is stored.
            Dictionary<string, object?> record = new()
            {
                { "Name", model.FileName },
                { "MediaSource", selectedMediaSource },
                { "MediaType", actualMediaTypeId },
                { "Caption", model.Caption },
                { "Title", title },
                { "Description", model.Description },
                { VisibilityAttribute, NormalizeVisibility(model.Visibility) }
            };

            // FolderId is added only when a folder was given and found, so the record has no
            // FolderId key otherwise.
            if (folderId.HasValue)
            {
                record["FolderId"] = folderId.Value;
            }

            // The first plugin whose code equals the source, compared as ordinal strings, is
            // chosen. A plugin with that code that is not an IMediaProviderPlugin becomes null
            // through 'as' and gives NO_PLUGIN_FOUND.
            IMediaProviderPlugin? mediaProviderPlugin = _componentContext
                .GetProviderPlugins()
                .FirstOrDefault(plugin => plugin.GetCode() == selectedMediaSource) as IMediaProviderPlugin;

            if (mediaProviderPlugin is null)
            {
                return MediaErrorCodesExtension.Media(ErrorCodes.Get()).NO_PLUGIN_FOUND.GetAPIResult("No Plugin found");
            }

            MediaUploadRequest uploadRequest = new()
            {
                FileName = model.FileName,
                FormFile = formFile,
                FormFiles = formFiles,
                Path = model.Path,
                MediaSource = selectedMediaSource,
                MediaType = mediaTypeId,
                Title = title,
                Description = model.Description,
                Caption = model.Caption
            };

            APIResult uploadResult = await mediaProviderPlugin.UploadFile(uploadRequest, record);
            if (!uploadResult.Success)
            {
                return uploadResult;
            }

            // Plugin data that is not a Dictionary<string, object?> becomes an empty dictionary,
            // which the next check reports as NO_FILE_PROVIDED.
            record = uploadResult.Data as Dictionary<string, object?> ?? new Dictionary<string, object?>();

            if (record.Count <= 0)
            {
                return MediaErrorCodesExtension.Media(ErrorCodes.Get()).NO_FILE_PROVIDED.GetAPIResult();
            }

            // A non-empty MediaId updates the row whose Id matches; the update request carries no
            // user id. Any other case inserts a new row stamped with userId.
            if (mediaId.HasValue && mediaId.Value != Guid.Empty)
            {
                List<DatabaseQuerySearchItem> searchParams = [
                    new DatabaseQuerySearchItem { Name="Id", Value=mediaId }
                ];
                TalteRexComponentActionRequest updateRequest = new()
                {
                    Action = ProviderActionsExtension.Provider(Actions.Get()).Database().UpdateRecordsByConditions,
                    Data = new UpdateRecordsByConditionsModel
                    {
                        Collection = "OBROVIK_PROVIDER_MEDIA_MEDIA",
                        Data = record,
                        Parameters = searchParams
                    }
                };
                APIResult updateResult = await _componentContext.Actions.RunAction(updateRequest);
                if (updateResult.Success)
                {
                    return MediaSuccessCodeExtension.Media(SuccessCodes.Get()).MEDIA_UPDATED.GetAPIResult(updateResult.Data);
                }
                return updateResult;
            }
            else
            {
                TalteRexComponentActionRequest dbInsertActionRequest = new()
                {
                    Action = ProviderActionsExtension.Provider(Actions.Get()).Database().InsertRecord,
                    Data = new InsertRecordModel
                    {
                        Collection = "OBROVIK_PROVIDER_MEDIA_MEDIA",
                        Data = record,
                        UserId = userId
                    }
                };

                APIResult dbInsertActionResult = await _componentContext.Actions.RunAction(dbInsertActionRequest);
                if (dbInsertActionResult.Success)
                {
                    return MediaSuccessCodeExtension.Media(SuccessCodes.Get()).MEDIA_CREATED.GetAPIResult(dbInsertActionResult.Data);
                }
                return dbInsertActionResult;
            }
        }
        catch (TalteRexException ex)
        {
            // TalteRexException keeps its own result; any other exception becomes GENERIC carrying
            // the exception message.
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }
}
