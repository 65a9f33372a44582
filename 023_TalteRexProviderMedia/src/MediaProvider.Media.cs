/*
 * Serves the media collection: it counts and filters media records, loads the media-type lookup,
 * builds download links, streams files and returns URLs through the storage plugin named in each
 * record's MediaSource, and edits stored files and metadata. All database work goes through
 * actions on _componentContext, with database requests such as GetRecords, GetRecordById and
 * GetCountByConditions, mostly against the OBROVIK_PROVIDER_MEDIA_MEDIA collection. Reads and writes
 * on a single record first pass CanReadMedia or CanWriteMedia. A failed check returns the same
 * MEDIA_NOT_FOUND result as a missing record, so callers cannot tell the two apart. Most methods
 * turn exceptions into an APIResult rather than letting them escape.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Media;
using TalteRex.Provider.Media.Extensions;
using TalteRex.Provider.Media.Models;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Provider.Media;

public partial class MediaProvider
    : TalteRexProviderBase,
        IMediaProvider
{
    /// <summary>
    /// Returns a media count as an APIResult, using the folder scope from FolderScopeParameters as
    /// the base database filter.
    /// </summary>
    public async Task<APIResult> GetMediaCount(object obj)
    {
        try
        {
            var input = obj.DeserializeSingleValue<GetMediaCountInFolderModel>();
            var mediaType = input?.MediaType;
            var filterText = input?.FilterText;
            var folderScope = FolderScopeParameters(input);

            var context = _httpContextAccessor.HttpContext;

            // This branch counts in memory: it loads every record in the folder scope and applies
            // the type and text filters via FilterMedia. A missing filter text is passed as "",
            // which FilterMedia treats as matching everything.
            if ((mediaType != null && mediaType != Guid.Empty) || !string.IsNullOrWhiteSpace(filterText))
            {
                var filteredMedia = await FilterMedia(mediaType, filterText ?? "", folderScope)
                    ?? new List<Dictionary<string, object>>();

                // An empty match still succeeds, with NOTHING_FOUND carrying a count of 0 rather
                // than an error.
                return (filteredMedia?.Count ?? 0) > 0
                    ? TalteRex.Abstractions.Core.SuccessCodes.Get().Media().MEDIA_COUNT_LOADED.GetAPIResult(filteredMedia.Count)
                    : TalteRex.Abstractions.Core.SuccessCodes.Get().Media().NOTHING_FOUND.GetAPIResult(filteredMedia?.Count ?? 0);
            }

            // This path leaves the counting to the database, with the folder scope as its only
            // condition and no type or text filter.
            var action = new TalteRexComponentActionRequest()
            {
                Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Database().GetCountByConditions,
                Data = new GetCountByConditionsModel()
                {
                    Collection = "OBROVIK_PROVIDER_MEDIA_MEDIA",
                    Parameters = folderScope
                }
            };
            return await _componentContext.Actions.RunAction(action);
        }
        catch (Exception e)
        {
            // Any failure, including a failed deserialization or an invalid cast inside
            // FilterMedia, ends up here as a generic error carrying the exception message.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Filters the records of the folder scope in memory and returns the matches. The database
    /// applies only the folder-scope conditions, and the type and text tests run here on every
    /// returned record.
    /// </summary>
    private async Task<List<Dictionary<string, object>>> FilterMedia(
        Guid? mediaType,
        string filterText,
        List<DatabaseQuerySearchItem> folderScope
    )
    {
        var getAllMediaItemsActionRequest = new TalteRexComponentActionRequest()
        {
            Action = TalteRex
                .Abstractions
                .Core
                .Actions
                .Get()
                .Provider()
                .Database()
                .GetRecords,
            Data = new GetRecordsModel()
            {
                Collection = "OBROVIK_PROVIDER_MEDIA_MEDIA",
                Parameters = folderScope,
            },
        };
        // A null result, or Data that is not a list of records, becomes an empty list, so the
        // filter below never sees null.
        var currentRecords =
            (await _componentContext.Actions.RunAction(getAllMediaItemsActionRequest))?.Data
                as List<Dictionary<string, object>>
                ?? new List<Dictionary<string, object>>();

        var result = new List<Dictionary<string, object>>();
        if ((currentRecords?.Count ?? 0) > 0)
        {
            result = currentRecords
                .Where(item =>
                {
                    // With no mediaType every record passes. Otherwise the stored MediaType is
                    // cast to Guid?, which needs a boxed Guid or null. A value of any other type
                    // makes the cast throw. A mediaType of Guid.Empty still has a value, so it
                    // matches only records whose MediaType is Guid.Empty.
                    bool matchesType =
                        !mediaType.HasValue
                        || (
                            item.TryGetValue("MediaType", out var t)
                            && (Guid?)t == mediaType
                        );

                    // The text test is a case-insensitive substring match against the ToString of
                    // every field in the record. For example, the filter "png" matches a record
                    // whose Name is "Logo.PNG", and it also matches on any other field whose text
                    // contains it. Null fields give a null comparison and never match.
                    bool matchesText =
                        string.IsNullOrWhiteSpace(filterText)
                        || item.Values.Any(value =>
                            value?.ToString()?.IndexOf(
                                filterText,
                                StringComparison.OrdinalIgnoreCase
                            ) >= 0
                        );

                    return matchesType && matchesText;
                })
                .ToList();
        }
        return result;
    }

    /// <summary>
    /// Returns a dictionary keyed by collection name, with each key holding that collection's full
    /// record list. The dashboard can load every lookup in one call this way.
    /// </summary>
    public async Task<APIResult> GetLookups()
    {
        try
        {
            var collections = new List<string>
            {
                "OBROVIK_PROVIDER_MEDIA_MEDIA_TYPES",
            };

            var result = new Dictionary<
                string,
                List<Dictionary<string, object>>
            >();

            foreach (var collection in collections)
            {
                var action = new TalteRexComponentActionRequest
                {
                    Action = Actions
                        .Get()
                        .Provider()
                        .Database()
                        .GetRecords,
                    Data = new GetRecordsModel { Collection = collection },
                };

                var actionResult = await _componentContext.Actions.RunAction(
                    action
                );

                // A lookup that fails or returns no list still gets an empty list under its key,
                // so callers can index by collection name without checking. Dictionary.Add throws
                // on a duplicate name, so each collection may appear only once in the list.
                result.Add(
                    collection,
                    actionResult?.Data as List<Dictionary<string, object>>
                        ?? new List<Dictionary<string, object>>()
                );
            }

            return SuccessCodes
                .Get()
                .Media()
                .DATA_LOADED.GetAPIResult(result);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Builds the link from the request's Origin header without touching the database or checking
    /// access.
    /// </summary>
    public APIResult GetDownloadUrl(object obj)
    {
        var input = obj.DeserializeSingleValue<GetDownloadUrlModel>();
        var media = input?.Media ?? "";
        // When the request has no Origin header, the header indexer gives an empty value, so the
        // result is a relative path. For example, media "abc" gives "/media/abc".
        var origin = _httpContextAccessor.HttpContext?.Request?.Headers["Origin"].ToString() ?? "";
        var mediaPath = origin + "/media/" + media;

        return TalteRex
            .Abstractions
            .Core
            .SuccessCodes
            .Get()
            .Media()
            .DATA_LOADED.GetAPIResult(mediaPath);
    }

    /// <summary>
    /// Finds the record by Id, checks read access, and asks the plugin whose code equals the
    /// record's MediaSource for the file contents. The file travels inside a FileContentResult
    /// wrapped in a DATA_LOADED result.
    /// </summary>
    public async Task<APIResult> Download(object obj)
    {
        var request = obj.DeserializeSingleValue<DownloadMediaModel>();
        var id = request?.Id ?? Guid.Empty;
        var response = new FileContentResult();

        if (id == Guid.Empty)
        {
            response.APIResult = ErrorCodes
                .Get()
                .Media()
                .MEDIA_ID_NOT_VALID.GetAPIResult("Id");
        }

        // Filters on the Id field with a single And condition, so at most the first matching
        // record is used.
        var parameters = new List<DatabaseQuerySearchItem>
        {
            new()
            {
                Name = "Id",
                CaseSensitive = false,
                Condition = AttributeCondition.Equal,
                Value = id,
            },
        };
        var action = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel
            {
                Collection = "OBROVIK_PROVIDER_MEDIA_MEDIA",
                Parameters = parameters,
            },
        };

        var records = (
            await _componentContext.Actions.RunAction(action)
        ).Data as List<Dictionary<string, object>>;
        var media = records?.FirstOrDefault();

        // A missing record and a record the caller may not read give the same MEDIA_NOT_FOUND, so
        // the result does not reveal whether an id exists.
        if (media is null || !CanReadMedia(media))
        {
            return ErrorCodes
                .Get()
                .Media()
                .MEDIA_NOT_FOUND.GetAPIResult("Id");
        }

        // The indexer needs a MediaSource key on the record, and a stored null value ends in the
        // check below.
        var mediaSource = media["MediaSource"]?.ToString();

        if (mediaSource is null)
        {
            return ErrorCodes
                .Get()
                .Media()
                .MEDIA_NOT_FOUND.GetAPIResult("Id");
        }

        // The plugin is the first registered provider plugin whose code equals MediaSource. The
        // match is exact and case-sensitive.
        var plugin =
            _componentContext
                .GetProviderPlugins()
                .FirstOrDefault(p => p.GetCode() != null && p.GetCode() == mediaSource)
                as IMediaProviderPlugin;

        if (plugin != null)
        {
            var downloadResult = await plugin.Download(media);
            if (downloadResult.Success == false)
            {
                response.APIResult = ErrorCodes
                    .Get()
                    .Media()
                    .MEDIA_NOT_FOUND.GetAPIResult("");
            }
            else
            {
                // Data of any other shape is replaced with an empty FileContentResult instead of
                // being passed on.
                response = downloadResult.Data is FileContentResult result ? result : new FileContentResult();
            }
        }
        return TalteRex
            .Abstractions
            .Core
            .SuccessCodes
            .Get()
            .Media()
            .DATA_LOADED.GetAPIResult(response);
    }

    /// <summary>
    /// Resolves a public URL for one record. It fetches the record by id, checks read access, picks
    /// a plugin and returns that plugin's result unchanged.
    /// </summary>
    public async Task<APIResult> GetMediaUrlById(object obj)
    {
        var request = obj.DeserializeSingleValue<GetMediaUrlByIdModel>();
        var id = request?.Id ?? Guid.Empty;

        var action = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetRecordById,
            Data = new GetRecordByIdModel
            {
                Collection = "OBROVIK_PROVIDER_MEDIA_MEDIA",
                Id = id,
            },
        };

        var actionResult = await _componentContext.Actions.RunAction(action);
        var media = actionResult.Data as Dictionary<string, object>;

        if (media is null || !CanReadMedia(media))
        {
            return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult("");
        }

        var selectedMediaSource = media.GetValueOrDefault("MediaSource")?.ToString();

        // Records without a MediaSource fall back to the plugin code in the provider's
        // MediaProviderDefaultPlugin configuration. The configured value is cast straight to
        // string.
        if (string.IsNullOrWhiteSpace(selectedMediaSource))
        {
            var defaultPlugin = await _componentContext
                .Config.GetConfig(
                    GetCode(),
                    OBROVIKConfiguration.Get().Provider().Media().MediaProviderDefaultPlugin
                )
                .ConfigureAwait(false);
            selectedMediaSource = (string)defaultPlugin;
        }

        var plugin =
            _componentContext
                .GetProviderPlugins()
                .FirstOrDefault(p => p.GetCode() == selectedMediaSource)
                as IMediaProviderPlugin;

        if (plugin is null)
        {
            return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult("");
        }

        var result = await plugin.GetMediaUrlById(media);

        return result;
    }

    /// <summary>
    /// Swaps the stored file of an existing record and keeps its identity and metadata. It
    /// validates the input, uploads through the record's own plugin, repoints the record's location
    /// fields and then removes the old file. Only formFile is validated, but formFiles is passed to
    /// the plugin as well.
    /// </summary>
    public async Task<APIResult> ReplaceMediaFile(
        object obj,
        IFormFile formFile = null,
        List<IFormFile> formFiles = null
    )
    {
        try
        {
            var input = obj.DeserializeSingleValue<ReplaceMediaFileModel>();
            var mediaId = input?.MediaId ?? Guid.Empty;
            if (mediaId == Guid.Empty)
            {
                return ErrorCodes.Get().Media().MEDIA_ID_NOT_VALID.GetAPIResult("");
            }

            if (formFile is null || formFile.Length == 0)
            {
                return ErrorCodes.Get().Media().NO_FILE_PROVIDED.GetAPIResult("");
            }

            var media = await GetMediaRecord(mediaId);
            if (media is null || !CanWriteMedia(media))
            {
                return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult("");
            }

            // A type mismatch is rejected only when both types are known. A record without a
            // MediaType, or a content type that GetMediaType maps to Guid.Empty, lets the
            // replacement through.
            var currentType = RecordFieldToGuid(media, "MediaType");
            var newType = await GetMediaType(formFile.ContentType ?? "");
            if (
                currentType != null
                && newType != Guid.Empty
                && currentType.Value != newType
            )
            {
                return ErrorCodes.Get().MediaFiles().REPLACEMENT_TYPE_MISMATCH.GetAPIResult("");
            }

            var mediaSource = RecordFieldToString(media, "MediaSource") ?? "";
            var plugin = _componentContext
                .GetProviderPlugins()
                .FirstOrDefault(p => p.GetCode() == mediaSource);
            if (plugin is not IMediaProviderPlugin mediaPlugin)
            {
                return ErrorCodes.Get().Media().NO_PLUGIN_FOUND.GetAPIResult("No Plugin found");
            }

            // The record keeps its name unless the extension changes. For example, current
            // "report.jpg" with upload "scan.PNG" gives "report.png". Current "report.PDF" with
            // upload "scan.pdf" keeps "report.PDF", because the extensions compare
            // case-insensitively. An upload without an extension also keeps the current name.
            var currentName = RecordFieldToString(media, "Name") ?? formFile.FileName;
            var newExtension = Path.GetExtension(formFile.FileName ?? "");
            var storedName = newExtension.Length > 0
                && !string.Equals(
                    Path.GetExtension(currentName),
                    newExtension,
                    StringComparison.OrdinalIgnoreCase
                )
                    ? Path.GetFileNameWithoutExtension(currentName)
                      + newExtension.ToLowerInvariant()
                    : currentName;

            // The upload carries the record's existing type, title, description and caption, so
            // the new file is stored under the old metadata rather than values taken from the
            // upload.
            var uploadRequest = new MediaUploadRequest
            {
                FileName = storedName,
                FormFile = formFile,
                FormFiles = formFiles,
                MediaSource = mediaSource,
                MediaType = currentType,
                Title = RecordFieldToString(media, "Title"),
                Description = RecordFieldToString(media, "Description"),
                Caption = RecordFieldToString(media, "Caption"),
            };

            // The plugin gets a copy of the record, so changes it makes to that dictionary do not
            // alter media. The later URL and Path comparison depends on media still holding the
            // old location.
            var storedFile = await mediaPlugin.UploadFile(
                uploadRequest,
                new Dictionary<string, object>(media)
            );
            if (storedFile.Success == false)
            {
                return storedFile;
            }

            if (storedFile.Data is not Dictionary<string, object> stored)
            {
                return ErrorCodes.Get().MediaFiles().REPLACEMENT_NOT_STORED.GetAPIResult("");
            }

            var update = new Dictionary<string, object>();
            // Only the location fields the plugin returned with a non-null value are copied.
            // Fields it did not return keep their stored values.
            foreach (var field in new[] { "URL", "Path", "Data" })
            {
                if (stored.TryGetValue(field, out var value) && value != null)
                {
                    update[field] = value;
                }
            }

            // At least one location has to be usable: a non-blank string or a non-empty byte
            // array. For example, a result holding only an empty Data array and a blank URL counts
            // as not stored.
            bool hasLocation = update.Values.Any(value =>
                value is not byte[] bytes || bytes.Length > 0
                    ? !string.IsNullOrWhiteSpace(value.ToString())
                    : bytes.Length > 0
            );
            if (!hasLocation)
            {
                return ErrorCodes.Get().MediaFiles().REPLACEMENT_NOT_STORED.GetAPIResult("");
            }

            if (!string.Equals(storedName, currentName, StringComparison.Ordinal))
            {
                update["Name"] = storedName;
            }

            // The record is updated before the old file is deleted. If the update fails, the
            // record still points at a file that exists.
            var updateResult = await UpdateRecord(
                "OBROVIK_PROVIDER_MEDIA_MEDIA",
                mediaId,
                update
            );
            if (updateResult.Success == false)
            {
                return updateResult;
            }

            // The old file is deleted only when its URL or Path differs from the new one. When
            // both match, the plugin wrote over the same location, and deleting would remove the
            // file just stored.
            if (
                !string.Equals(
                    RecordFieldToString(media, "URL"),
                    RecordFieldToString(stored, "URL"),
                    StringComparison.Ordinal
                )
                || !string.Equals(
                    RecordFieldToString(media, "Path"),
                    RecordFieldToString(stored, "Path"),
                    StringComparison.Ordinal
                )
            )
            {
                await mediaPlugin.DeleteFile(media);
            }

            return SuccessCodes.Get().Media().MEDIA_UPDATED.GetAPIResult(mediaId);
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
    /// Applies a partial metadata edit. Only the fields present in the request are written, so
    /// omitted fields are left alone and an empty string clears a field.
    /// </summary>
    public async Task<APIResult> UpdateMediaDetails(object obj)
    {
        try
        {
            var request = obj.DeserializeSingleValue<UpdateMediaDetailsModel>();
            var mediaId = request?.MediaId ?? Guid.Empty;
            if (request is null || mediaId == Guid.Empty)
            {
                return ErrorCodes.Get().Media().MEDIA_ID_NOT_VALID.GetAPIResult("");
            }

            var update = new Dictionary<string, object>();
            if (request.Title is not null)
            {
                // Only the title is trimmed. Caption and description are stored exactly as sent.
                update["Title"] = request.Title.Trim();
            }

            if (request.Caption is not null)
            {
                update["Caption"] = request.Caption;
            }

            if (request.Visibility is not null)
            {
                // Visibility is stored under VisibilityAttribute, after NormalizeVisibility has
                // processed the requested value.
                update[VisibilityAttribute] = NormalizeVisibility(request.Visibility);
            }

            if (request.Description is not null)
            {
                update["Description"] = request.Description;
            }

            // The record is loaded after the update has been built, but nothing is written until
            // the access checks pass. A visibility change needs CanChangeVisibility in addition to
            // write access.
            var media = await GetMediaRecord(mediaId);
            if (
                media is null
                || !CanWriteMedia(media)
                || (request.Visibility is not null && !CanChangeVisibility(media))
            )
            {
                return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult("");
            }

            // A request with no editable fields skips the database write but still reports
            // MEDIA_UPDATED for the id.
            if (update.Count > 0)
            {
                var updateResult = await UpdateRecord(
                    "OBROVIK_PROVIDER_MEDIA_MEDIA",
                    mediaId,
                    update
                );
                if (updateResult.Success == false)
                {
                    return updateResult;
                }
            }

            return SuccessCodes.Get().Media().MEDIA_UPDATED.GetAPIResult(mediaId);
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

}
