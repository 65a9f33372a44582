/*
 * Handles folder requests for the media library. Each public method deserializes an untyped
 * request into its model and always returns an APIResult. Folders are records with an Id, a Name
 * and an optional ParentId, so the hierarchy is a tree of parent pointers. Every operation loads
 * the folder list, checks parents, names and ancestry in memory through shared helpers, and then
 * writes through database actions sent via _componentContext.Actions. Favourites are separate
 * records that pair a FolderId with a UserId. Workspace exceptions become their own results, and
 * any other exception becomes a GENERIC error that carries its message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Media;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Provider.Media.Extensions;
using TalteRex.Provider.Media.Models;

namespace TalteRex.Provider.Media;

public partial class MediaProvider : TalteRexProviderBase, IMediaProvider
{
    /// <summary>
    /// Returns either every folder or only one level of the tree. Each folder is copied with an
    /// added IsFavorite flag for the current user, favourites sort first, and names then sort
    /// ignoring case.
    /// </summary>
    public async Task<APIResult> GetFolders(object? obj)
    {
        try
        {
            var request = ActionHelper.DeserializeSingleValue<GetFoldersModel>(obj);
            var folders = await LoadFolders();

            // Only an All value of exactly true skips the filter, so a null request, or an All
            // that is false or null, lists a single level.
            if (request?.All != true)
            {
                var parentId = NullIfEmpty(request?.ParentId);
                // The comparison is on nullable Guids, so a null parentId keeps the folders whose
                // ParentId field reads as null.
                folders = folders.Where(folder => RecordFieldToGuid(folder, "ParentId") == parentId).ToList();
            }

            var userId = await GetCurrentUserId();
            var favorites = await LoadFavoriteFolderIds(userId);
            var resultFolders = folders
                .Select(folder =>
                {
                    // Each record is copied into a new dictionary, so adding IsFavorite leaves the
                    // loaded record untouched.
                    var resultFolder = new Dictionary<string, object?>(folder);
                    // A record whose Id does not read as a Guid is never marked as a favourite.
                    resultFolder["IsFavorite"] = RecordFieldToGuid(folder, "Id") is { } folderId && favorites.Contains(folderId);
                    return resultFolder;
                })
                .OrderByDescending(folder => (bool)folder["IsFavorite"]!)
                .ThenBy(folder => RecordFieldToString(folder, "Name"), StringComparer.OrdinalIgnoreCase)
                .ToList();

            return MediaFolderSuccessCodesExtension
                .MediaFolders(SuccessCodes.Get())
                .FOLDERS_LOADED
                .GetAPIResult(resultFolders);
        }
        catch (TalteRexException ex)
        {
            // Workspace exceptions carry their own error code and are returned as they are.
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            // Any other failure is reported as the generic error, with the exception message as
            // its data.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Builds the chain of folders from the top level down to the requested folder. It follows
    /// ParentId links upward and then reverses the list.
    /// </summary>
    public async Task<APIResult> GetFolderPath(object? obj)
    {
        try
        {
            var request = ActionHelper.DeserializeSingleValue<GetFolderPathModel>(obj);
            // A missing Id becomes Guid.Empty, which must still match a stored Id or the call
            // reports FOLDER_NOT_FOUND.
            var id = request?.Id ?? Guid.Empty;
            // The index gives constant-time parent lookups for each step of the walk.
            var foldersById = IndexFoldersById(await LoadFolders());
            if (!foldersById.ContainsKey(id))
            {
                return ErrorCodes.Get().MediaFolders().FOLDER_NOT_FOUND.GetAPIResult();
            }

            var path = new List<Dictionary<string, object?>>();
            // Guards against a ParentId loop, because Add returns false on a repeated Id and that
            // ends the walk instead of looping forever.
            var visited = new HashSet<Guid>();
            Guid? currentId = id;
            // The walk also stops at a null ParentId, or at one that points to an Id missing from
            // the index. In that case the path starts at the last folder that was found.
            while (currentId.HasValue
                   && visited.Add(currentId.Value)
                   && foldersById.TryGetValue(currentId.Value, out var segment))
            {
                path.Add(segment);
                currentId = RecordFieldToGuid(segment, "ParentId");
            }

            // For C inside B inside A, the walk collects [C, B, A], and reversing it gives [A, B,
            // C].
            path.Reverse();
            return MediaFolderSuccessCodesExtension
                .MediaFolders(SuccessCodes.Get())
                .FOLDER_PATH_LOADED
                .GetAPIResult(path);
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Validates the name, checks that the parent exists and that the name is free under it, then
    /// inserts the folder and echoes back its new Id.
    /// </summary>
    public async Task<APIResult> CreateFolder(object? obj)
    {
        try
        {
            var request = ActionHelper.DeserializeSingleValue<CreateFolderModel>(obj);
            // Trimming first means "  Photos " is validated, compared and stored as "Photos".
            var name = request?.Name?.Trim() ?? "";
            var parentId = NullIfEmpty(request?.ParentId);
            var nameValidation = ValidateFolderName(name);
            // ValidateFolderName returns null for an acceptable name, and otherwise returns the
            // error result to send back.
            if (nameValidation != null)
            {
                return nameValidation;
            }

            var folders = await LoadFolders();
            // A null parentId means a top-level folder, so only a given parent has to exist.
            if (parentId.HasValue && !folders.Any(folder => RecordFieldToGuid(folder, "Id") == parentId))
            {
                return ErrorCodes.Get().MediaFolders().FOLDER_NOT_FOUND.GetAPIResult();
            }

            // The duplicate check receives parentId, so it is scoped to the target parent.
            if (IsFolderNameTaken(folders, parentId, name))
            {
                return ErrorCodes.Get().MediaFolders().FOLDER_NAME_ALREADY_EXISTS.GetAPIResult();
            }

            var data = new Dictionary<string, object?>
            {
                ["Name"] = name
            };
            // For a top-level folder, ParentId is left out of the record rather than written as
            // null.
            if (parentId.HasValue)
            {
                data["ParentId"] = parentId.Value;
            }

            // The insert runs as the current user, and the Data of its result is returned as the
            // new folder's Id.
            var insertResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = "OBROVIK_PROVIDER_MEDIA_FOLDERS",
                    Data = data,
                    UserId = await GetCurrentUserId()
                }
            });

            // A failed insert result is passed back to the caller unchanged.
            if (!insertResult.Success)
            {
                return insertResult;
            }

            return MediaFolderSuccessCodesExtension
                .MediaFolders(SuccessCodes.Get())
                .FOLDER_CREATED
                .GetAPIResult(new Dictionary<string, object?>
                {
                    ["Id"] = insertResult.Data,
                    ["Name"] = name,
                    ["ParentId"] = parentId
                });
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Changes only the Name, so the duplicate check uses the folder's existing ParentId.
    /// </summary>
    public async Task<APIResult> RenameFolder(object? obj)
    {
        try
        {
            var request = ActionHelper.DeserializeSingleValue<RenameFolderModel>(obj);
            var id = request?.Id ?? Guid.Empty;
            var name = request?.Name?.Trim() ?? "";
            var nameValidation = ValidateFolderName(name);
            if (nameValidation != null)
            {
                return nameValidation;
            }

            var folders = await LoadFolders();
            // A missing Id becomes Guid.Empty and ends up here as FOLDER_NOT_FOUND unless a record
            // has that Id.
            var existing = folders.FirstOrDefault(folder => RecordFieldToGuid(folder, "Id") == id);
            if (existing == null)
            {
                return ErrorCodes.Get().MediaFolders().FOLDER_NOT_FOUND.GetAPIResult();
            }

            // The folder's own id is passed so its own record can be left out of the comparison.
            if (IsFolderNameTaken(folders, RecordFieldToGuid(existing, "ParentId"), name, id))
            {
                return ErrorCodes.Get().MediaFolders().FOLDER_NAME_ALREADY_EXISTS.GetAPIResult();
            }

            var updateResult = await UpdateRecord("OBROVIK_PROVIDER_MEDIA_FOLDERS", id, new Dictionary<string, object?>
            {
                ["Name"] = name
            });

            if (!updateResult.Success)
            {
                return updateResult;
            }

            return MediaFolderSuccessCodesExtension
                .MediaFolders(SuccessCodes.Get())
                .FOLDER_RENAMED
                .GetAPIResult();
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Changes only ParentId, and a null target moves the folder to the top level.
    /// </summary>
    public async Task<APIResult> MoveFolder(object? obj)
    {
        try
        {
            var request = ActionHelper.DeserializeSingleValue<MoveFolderModel>(obj);
            var id = request?.Id ?? Guid.Empty;
            var parentId = NullIfEmpty(request?.ParentId);
            var folders = await LoadFolders();
            var existing = folders.FirstOrDefault(folder => RecordFieldToGuid(folder, "Id") == id);
            if (existing == null)
            {
                return ErrorCodes.Get().MediaFolders().FOLDER_NOT_FOUND.GetAPIResult();
            }

            // A top-level target needs no existence check and no cycle check.
            if (parentId.HasValue)
            {
                if (!folders.Any(folder => RecordFieldToGuid(folder, "Id") == parentId))
                {
                    return ErrorCodes.Get().MediaFolders().FOLDER_NOT_FOUND.GetAPIResult();
                }

                // Placing a folder under itself or one of its descendants would detach it from the
                // root in a loop, as when A is moved under its grandchild C.
                if (IsSameOrDescendant(folders, parentId.Value, id))
                {
                    return ErrorCodes.Get().MediaFolders().FOLDER_MOVE_NOT_ALLOWED.GetAPIResult();
                }
            }

            var currentParentId = RecordFieldToGuid(existing, "ParentId");
            // Moving a folder to the parent it already has returns success without a name check or
            // a write.
            if (currentParentId == parentId)
            {
                return MediaFolderSuccessCodesExtension
                    .MediaFolders(SuccessCodes.Get())
                    .FOLDER_MOVED
                    .GetAPIResult();
            }

            // The folder keeps its name, so the name must not clash under the new parent. The
            // stored name is trimmed to match how names are saved.
            if (IsFolderNameTaken(folders, parentId, RecordFieldToString(existing, "Name")?.Trim() ?? "", id))
            {
                return ErrorCodes.Get().MediaFolders().FOLDER_NAME_ALREADY_EXISTS.GetAPIResult();
            }

            var updateResult = await UpdateRecord("OBROVIK_PROVIDER_MEDIA_FOLDERS", id, new Dictionary<string, object?>
            {
                ["ParentId"] = parentId
            });

            if (!updateResult.Success)
            {
                return updateResult;
            }

            return MediaFolderSuccessCodesExtension
                .MediaFolders(SuccessCodes.Get())
                .FOLDER_MOVED
                .GetAPIResult();
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Deletes a folder only when it holds no child folders and no media. Then it removes the
    /// folder's favourites, and last the folder record.
    /// </summary>
    public async Task<APIResult> DeleteFolder(object? obj)
    {
        try
        {
            var request = ActionHelper.DeserializeSingleValue<DeleteFolderModel>(obj);
            var id = request?.Id ?? Guid.Empty;

            var folders = await LoadFolders();
            if (!folders.Any(folder => RecordFieldToGuid(folder, "Id") == id))
            {
                return ErrorCodes.Get().MediaFolders().FOLDER_NOT_FOUND.GetAPIResult();
            }

            // Child folders are found in the loaded list by ParentId, before any database query is
            // made.
            if (folders.Any(folder => RecordFieldToGuid(folder, "ParentId") == id))
            {
                return ErrorCodes.Get().MediaFolders().FOLDER_NOT_EMPTY.GetAPIResult();
            }

            // The media query is limited to this folder by FolderScopeParameters with
            // ScopeToFolder set.
            var mediaResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PROVIDER_MEDIA_MEDIA",
                    Parameters = FolderScopeParameters(new GetMediaInFolderModel
                    {
                        FolderId = id,
                        ScopeToFolder = true
                    })
                }
            });

            // Any returned media blocks the deletion.
            if (mediaResult.Success && (mediaResult.Data as List<Dictionary<string, object?>>)?.Count > 0)
            {
                return ErrorCodes.Get().MediaFolders().FOLDER_NOT_EMPTY.GetAPIResult();
            }

            // NO_DATA_FOUND means the folder holds no media and lets deletion go on. Any other
            // failed lookup is returned instead.
            if (!mediaResult.Success
                && mediaResult.ErrorCode != ErrorCodes.Get().Database().NO_DATA_FOUND.Code)
            {
                return mediaResult;
            }

            // Called without a user id, unlike the unmark path in SetFolderFavorite. If this call
            // fails, the folder record stays in place.
            var favoriteDeleteResult = await DeleteFolderFavorites(id);
            if (!favoriteDeleteResult.Success)
            {
                return favoriteDeleteResult;
            }

            // The folder is removed by an Id equality condition on the folders collection.
            var deleteResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel
                {
                    Collection = "OBROVIK_PROVIDER_MEDIA_FOLDERS",
                    Parameters =
                    [
                        new DatabaseQuerySearchItem
                        {
                            Name = "Id",
                            Condition = AttributeCondition.Equal,
                            CaseSensitive = false,
                            Value = id
                        }
                    ]
                }
            });

            if (!deleteResult.Success)
            {
                return deleteResult;
            }

            return MediaFolderSuccessCodesExtension
                .MediaFolders(SuccessCodes.Get())
                .FOLDER_DELETED
                .GetAPIResult();
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Marks or unmarks a folder for the current user. Repeating either request has the same effect
    /// as sending it once.
    /// </summary>
    public async Task<APIResult> SetFolderFavorite(object? obj)
    {
        try
        {
            var request = ActionHelper.DeserializeSingleValue<SetFolderFavoriteModel>(obj);
            var id = request?.Id ?? Guid.Empty;
            // A missing IsFavorite is treated as unmarking.
            var isFavorite = request?.IsFavorite ?? false;

            // Existence is checked through GetFolderRecord rather than by loading the whole folder
            // list.
            var folder = await GetFolderRecord(id);
            if (folder == null)
            {
                return ErrorCodes.Get().MediaFolders().FOLDER_NOT_FOUND.GetAPIResult();
            }

            var userId = await GetCurrentUserId();
            // Favourites are stored per user, so a caller whose id resolves to Guid.Empty is
            // refused.
            if (userId == Guid.Empty)
            {
                return ErrorCodes.Get().MediaFolders().FAVORITE_USER_REQUIRED.GetAPIResult();
            }

            if (isFavorite)
            {
                var favorites = await LoadFavoriteFolderIds(userId);
                // Checking first keeps a single record per user and folder, so marking a folder
                // twice writes nothing more.
                if (!favorites.Contains(id))
                {
                    var insertResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().InsertRecord,
                        Data = new InsertRecordModel
                        {
                            Collection = "OBROVIK_PROVIDER_MEDIA_FOLDER_FAVORITES",
                            Data = new Dictionary<string, object?>
                            {
                                ["FolderId"] = id,
                                ["UserId"] = userId
                            },
                            UserId = userId
                        }
                    });

                    if (!insertResult.Success)
                    {
                        return insertResult;
                    }
                }
            }
            else
            {
                // Removes only this user's entries for the folder. Unmarking a folder that is not
                // marked succeeds whenever the delete reports success.
                var deleteResult = await DeleteFolderFavorites(id, userId);
                if (!deleteResult.Success)
                {
                    return deleteResult;
                }
            }

            // Echoes the requested state rather than reading it back from storage.
            return MediaFolderSuccessCodesExtension
                .MediaFolders(SuccessCodes.Get())
                .FOLDER_FAVORITE_UPDATED
                .GetAPIResult(new Dictionary<string, object?>
                {
                    ["Id"] = id,
                    ["IsFavorite"] = isFavorite
                });
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }
}
