/*
 * Lists stored media and moves media items between folders; every database call goes through the
 * component's action runner as a GetRecords, ApplySettings or update request. GetMediaRequest and
 * GetMediaByTypesRequest both read a request model, build folder scope parameters from it and
 * query the media collection. They then shape the records and hand them to paging and selection.
 * MoveMediaRequest checks the target folder, then updates each media record's FolderId one by one
 * and gathers the ids that could not be moved. Every method catches exceptions and returns them as
 * an APIResult, so callers always get a result object instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Media;
using TalteRex.Provider.Media.Extensions;
using TalteRex.Provider.Media.Models;


namespace TalteRex.Provider.Media;
public partial class MediaProvider : TalteRexProviderBase, IMediaProvider
{
    /// <summary>
    /// Loads media in a folder scope, optionally narrowed by one media type id or search text, and
    /// returns the records after the ApplySettings action has applied the request's SelectSettings,
    /// or default settings when none are sent.
    /// </summary>
    public async Task<APIResult> GetMediaRequest(object obj)
    {
        try
        {
            var request = ActionHelper.DeserializeSingleValue<GetMediaInFolderModel>(obj);
            Guid? mediaType = request?.MediaType;
            string? filterText = request?.FilterText;
            SelectSettings selectSettings = request?.SelectSettings ?? new SelectSettings();
            var folderParameters = FolderScopeParameters(request);

            List<Dictionary<string, object?>>? records;
            // Guid.Empty counts as no type and whitespace counts as no text; for example, a
            // request with mediaType Guid.Empty and filterText "  " takes the plain folder listing
            // branch.
            if ((mediaType != null && mediaType != Guid.Empty) || !string.IsNullOrWhiteSpace(filterText))
            {
                records = await this.FilterMedia(mediaType, filterText, folderParameters);
                // Only the filtered branch treats zero matches as MEDIA_NOT_FOUND; the plain
                // listing below turns an empty or missing list into an empty success.
                if (records == null || records.Count == 0)
                {
                    return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult();
                }
            }
            else
            {
                var result = await this._componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel()
                    {
                        Collection = "OBROVIK_PROVIDER_MEDIA_MEDIA",
                        Parameters = folderParameters
                    }
                });
                // Anything other than a list of dictionaries in Data, including the data of a
                // failed result, becomes an empty list, because Success is not read here.
                records = result.Data as List<Dictionary<string, object?>> ?? [];
            }

            var cleanedRecords = this.CleanMediaRecords(records);
            var loadedResult = SuccessCodes.Get().Media().MEDIA_LOADED.GetAPIResult(cleanedRecords);
            // The success result is built first and passed into ApplySettings, so the caller
            // receives whatever that action returns for it.
            return await this._componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().ApplySettings,
                Data = new ApplySettingsModel()
                {
                    Result = loadedResult,
                    SelectSettings = selectSettings
                }
            });
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Loads folder-scoped media whose type matches any of the given type names, then sanitizes
    /// URLs, filters by text and pages the result.
    /// </summary>
    public async Task<APIResult> GetMediaByTypesRequest(object obj)
    {
        try
        {
            var request = ActionHelper.DeserializeSingleValue<GetMediaByTypesInFolderModel>(obj);
            // Names are trimmed, lowercased and deduplicated, and blank entries are dropped; for
            // example, [" Image", "image", ""] becomes ["image"].
            var requestedTypes = request?.MediaTypes?
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim().ToLower())
                .Distinct()
                .ToList();
            var folderParameters = FolderScopeParameters(request);

            // With no usable type names, every media record in the folder scope is returned, still
            // filtered by text and paged.
            if (requestedTypes == null || !requestedTypes.Any())
            {
                var requestedAllResult = await this._componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetRecords,
                    Data = new GetRecordsModel()
                    {
                        Collection = "OBROVIK_PROVIDER_MEDIA_MEDIA",
                        Parameters = folderParameters
                    }
                });
                return await this.PageMediaResult(FilterMediaByText(this.SanitizeDorravelUrls(requestedAllResult), request?.FilterText), request?.SelectSettings);
            }

            var mediaTypesResult = await this._componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel()
                {
                    Collection = "OBROVIK_PROVIDER_MEDIA_MEDIA_TYPES",
                }
            });

            if (!mediaTypesResult.Success || mediaTypesResult.Data is not List<Dictionary<string, object?>> allMediaTypes)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(mediaTypesResult.Message);
            }

            // A type matches when the requested names contain either its Name or its optional
            // SecondaryType. A record without a Name or Id key makes the dictionary indexer
            // throw, and the outer catch turns that into a GENERIC error.
            var mediaTypeIds = allMediaTypes
                .Where(mt =>
                {
                    var mtName = mt["Name"]?.ToString()?.Trim().ToLowerInvariant() ?? "";
                    var secondary = mt.TryGetValue("SecondaryType", out var sv) ? sv?.ToString()?.Trim().ToLowerInvariant() ?? "" : "";
                    return requestedTypes.Contains(mtName) || requestedTypes.Contains(secondary);
                })
                .Select(mt => mt["Id"]!.ToString()!)
                .ToList();

            if (!mediaTypeIds.Any())
            {
                Console.WriteLine("No matching media types found for given input.");
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("No matching media types found.");
            }

            // The matched type ids are serialized into a JSON array element and used as the value
            // of the MediaType condition. The folder scope items are appended to the same
            // parameter list.
            var searchItem = new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem {
                    Name = "MediaType",
                    CaseSensitive = false,
                    Condition = AttributeCondition.Includes,
                    Value = JsonSerializer.Deserialize<JsonElement>(JsonSerializer.Serialize(mediaTypeIds))
                }
            };
            searchItem.AddRange(folderParameters);

            var recordsResult = await this._componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel()
                {
                    Collection = "OBROVIK_PROVIDER_MEDIA_MEDIA",
                    Parameters = searchItem
                }
            });

            // Sanitizing, text filtering and paging run in the same order as in the no-type path.
            return await this.PageMediaResult(FilterMediaByText(this.SanitizeDorravelUrls(recordsResult), request?.FilterText), request?.SelectSettings);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Moves the selected media into the target folder, or sets FolderId to null when no folder is
    /// given. It reports the ids that failed rather than stopping at the first failure.
    /// </summary>
    public async Task<APIResult> MoveMediaRequest(object obj)
    {
        try
        {
            var request = ActionHelper.DeserializeSingleValue<MoveMediaModel>(obj);
            // Empty ids are dropped and duplicates removed, so each record is read and updated at
            // most once.
            var mediaIds = request?.MediaIds?.Where(x => x != Guid.Empty).Distinct().ToList()
                           ?? [];
            Guid? targetFolderId = NullIfEmpty(request?.FolderId);

            if (mediaIds.Count == 0)
            {
                return ErrorCodes.Get().MediaFolders().NO_MEDIA_SELECTED.GetAPIResult();
            }

            // A folder lookup happens only when a target id is present; a null target needs no
            // folder record.
            if (targetFolderId.HasValue)
            {
                var targetFolder = await this.GetFolderRecord(targetFolderId.Value);
                if (targetFolder is null)
                {
                    return ErrorCodes.Get().MediaFolders().FOLDER_NOT_FOUND.GetAPIResult();
                }
            }

            var failed = new List<Guid>();

            foreach (var mediaId in mediaIds)
            {
                var mediaRecord = await this.GetMediaRecord(mediaId);
                // A missing record or one that CanWriteMedia rejects counts as failed and is
                // skipped. Moves already made for other ids stay in place, so a request can
                // succeed in part.
                if (mediaRecord is null || !this.CanWriteMedia(mediaRecord))
                {
                    failed.Add(mediaId);
                    continue;
                }

                var updateResult = await this.UpdateRecord(
                    "OBROVIK_PROVIDER_MEDIA_MEDIA",
                    mediaId,
                    new Dictionary<string, object?>
                    {
                        ["FolderId"] = targetFolderId
                    });

                if (!updateResult.Success)
                {
                    failed.Add(mediaId);
                }
            }

            if (failed.Count > 0)
            {
                // The message lists the failed ids separated by commas, for example "id1, id2",
                // even when other ids were moved.
                return ErrorCodes.Get().MediaFolders().MEDIA_MOVE_FAILED.GetAPIResult(string.Join(", ", failed));
            }

            return SuccessCodes.Get().MediaFolders().MEDIA_MOVED.GetAPIResult();
        }
        catch (TalteRexException ex)
        {
            // Workspace exceptions keep their own API result; all other exceptions fall through to
            // the GENERIC error with the exception message.
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }
}
