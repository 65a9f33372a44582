/*
 * The IMediaProvider members that the other MediaProvider files leave out (lookup by id and by
 * type, delete, storage info) and the record helpers they call. Records are read through database
 * actions, files are handled by the plugin named in the record's MediaSource, and private media
 * pass CanReadMedia or CanWriteMedia first, as elsewhere in this provider.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Media;
using TalteRex.Provider.Media.Extensions;
using TalteRex.Provider.Media.Models;

namespace TalteRex.Provider.Media;

public partial class MediaProvider
{
    /// <summary>
    /// Lists the media of one type name, as GetMediaByTypesRequest does for a list of names.
    /// </summary>
    public async Task<APIResult> GetMediaByType(object obj)
    {
        var request = ActionHelper.DeserializeSingleValue<GetMediaByTypeModel>(obj);
        return await GetMediaByTypesRequest(new GetMediaByTypesInFolderModel { MediaTypes = [request?.MediaType ?? ""] });
    }

    public async Task<APIResult> GetMediaById(object obj)
    {
        try
        {
            var id = ActionHelper.DeserializeSingleValue<GetMediaByIdModel>(obj)?.Id ?? Guid.Empty;
            var media = await GetMediaRecord(id);
            if (media is null || !CanReadMedia(media))
            {
                return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult("Id");
            }

            return SuccessCodes.Get().Media().MEDIA_LOADED.GetAPIResult(CleanMediaRecords([media!]).First());
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Removes the stored file through the record's plugin, then the record itself.
    /// </summary>
    public async Task<APIResult> DeleteMedia(object obj)
    {
        try
        {
            var id = ActionHelper.DeserializeSingleValue<DeleteMediaModel>(obj)?.Id ?? Guid.Empty;
            if (id == Guid.Empty)
            {
                return ErrorCodes.Get().Media().MEDIA_ID_NOT_VALID.GetAPIResult("Id");
            }

            var media = await GetMediaRecord(id);
            if (media is null || !CanWriteMedia(media))
            {
                return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult("Id");
            }

            var mediaSource = RecordFieldToString(media, "MediaSource");
            if (_componentContext.GetProviderPlugins().FirstOrDefault(p => p.GetCode() == mediaSource) is not IMediaProviderPlugin plugin)
            {
                return ErrorCodes.Get().Media().NO_PLUGIN_FOUND.GetAPIResult("No Plugin found");
            }

            if (!await plugin.DeleteFile(media!))
            {
                return ErrorCodes.Get().Media().MEDIA_CANNOT_BE_DELETED.GetAPIResult("");
            }

            var deleteResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordById,
                Data = new DeleteRecordByIdModel { Collection = "OBROVIK_PROVIDER_MEDIA_MEDIA", Id = id }
            });
            return deleteResult.Success ? SuccessCodes.Get().Media().MEDIA_DELETED.GetAPIResult(id) : deleteResult;
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Asks the plugin named in MediaProviderDefaultPlugin for its storage usage.
    /// </summary>
    public async Task<APIResult> GetMediaStorageInfo()
    {
        try
        {
            var defaultPlugin = (await _componentContext.Config.GetConfig(GetCode(), OBROVIKConfiguration.Get().Provider().Media().MediaProviderDefaultPlugin))?.ToString();
            if (_componentContext.GetProviderPlugins().FirstOrDefault(p => p.GetCode() == defaultPlugin) is not IMediaProviderPlugin plugin)
            {
                return ErrorCodes.Get().Media().NO_PLUGIN_FOUND.GetAPIResult("No Plugin found");
            }

            return await plugin.GetMediaStorageInfo();
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    private async Task<Dictionary<string, object?>?> GetMediaRecord(Guid id)
    {
        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecordById,
            Data = new GetRecordByIdModel { Collection = "OBROVIK_PROVIDER_MEDIA_MEDIA", Id = id }
        });
        return result.Success ? result.Data as Dictionary<string, object?> : null;
    }

    /// <summary>
    /// Maps a content type to a seeded media type by its top-level part ("image/png" gives Image);
    /// other application and text types count as Document and the rest as Other. Guid.Empty when
    /// the types cannot be read.
    /// </summary>
    private async Task<Guid> GetMediaType(string contentType)
    {
        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel { Collection = "OBROVIK_PROVIDER_MEDIA_MEDIA_TYPES" }
        });
        var mediaTypes = result.Data as List<Dictionary<string, object?>> ?? [];
        var topLevel = contentType.Split('/')[0].Trim();
        var name = topLevel is "application" or "text" ? "Document" : topLevel;
        var match = mediaTypes.FirstOrDefault(t => string.Equals(RecordFieldToString(t, "Name"), name, StringComparison.OrdinalIgnoreCase))
            ?? mediaTypes.FirstOrDefault(t => RecordFieldToString(t, "Name") == "Other");
        return match is null ? Guid.Empty : RecordFieldToGuid(match, "Id") ?? Guid.Empty;
    }

    private static Guid? RecordFieldToGuid(Dictionary<string, object?> record, string field)
    {
        if (!record.TryGetValue(field, out var value) || value is null)
        {
            return null;
        }

        return value is Guid guid ? guid : Guid.TryParse(value.ToString(), out var parsed) ? parsed : null;
    }

    private static string? RecordFieldToString(Dictionary<string, object?> record, string field)
    {
        return record.TryGetValue(field, out var value) ? value?.ToString() : null;
    }

    private static string GetFileNameWithoutExtension(string? fileName)
    {
        return Path.GetFileNameWithoutExtension(fileName ?? "");
    }

    /// <summary>
    /// Keeps the rows whose Name, Title, Caption or Description holds the text, ignoring case. A
    /// blank text, or data that is no list of rows, leaves the result as it is.
    /// </summary>
    private static APIResult FilterMediaByText(APIResult result, string? filterText)
    {
        if (string.IsNullOrWhiteSpace(filterText) || result.Data is not List<Dictionary<string, object>> rows)
        {
            return result;
        }

        result.Data = rows
            .Where(row => MediaSearchFields.Any(field =>
                RecordFieldToString(row!, field)?.Contains(filterText.Trim(), StringComparison.OrdinalIgnoreCase) == true))
            .ToList();
        return result;
    }

    /// <summary>
    /// Shapes the rows as GetMediaRequest does and hands them to the ApplySettings action. A lookup
    /// that found nothing gives an empty list; another failure is returned as it is.
    /// </summary>
    private async Task<APIResult> PageMediaResult(APIResult result, SelectSettings? selectSettings)
    {
        if (!result.Success && result.ErrorCode != ErrorCodes.Get().Database().NO_DATA_FOUND.Code)
        {
            return result;
        }

        var records = result.Data as List<Dictionary<string, object>> ?? [];
        return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().ApplySettings,
            Data = new ApplySettingsModel
            {
                Result = SuccessCodes.Get().Media().MEDIA_LOADED.GetAPIResult(CleanMediaRecords(records)),
                SelectSettings = selectSettings ?? new SelectSettings()
            }
        });
    }
}
