/*
 * Folder, favourite and media-visibility logic for the media provider, all carried out as database
 * actions sent through the component context rather than direct queries. Folder helpers load the
 * whole folder collection and work on it in memory to look up a folder, check sibling names and
 * detect parent-chain loops. Favourites are rows linking a folder to a user, found and removed
 * through shared condition lists. Media read and write checks rely on a Visibility attribute that
 * OnAppReady adds at startup, and access is decided by the caller type, root status and the
 * CreatedBy owner, in that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Media;
using TalteRex.Provider.Media.Extensions;
using TalteRex.Provider.Media.Models;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Provider.Media
{
    public partial class MediaProvider : TalteRexProviderBase, IMediaProvider
    {
        /// <summary>
        /// Each failure returns an APIResult rather than throwing; exceptions are caught at the end
        /// and turned into results too.
        /// </summary>
        public async Task<APIResult> SetFolderColor(object? obj)
        {
            try
            {
                // If the body cannot be parsed into a model, the id falls back to Guid.Empty and
                // is then looked up like any other id.
                SetFolderColorModel? parsed = ActionHelper.DeserializeSingleValue<SetFolderColorModel>(obj);
                Guid id = parsed?.Id ?? Guid.Empty;
                string? color = parsed?.Color?.Trim();

                // The folder's existence is checked before the colour, so a request with both a
                // missing folder and a bad colour reports FOLDER_NOT_FOUND.
                if (await GetFolderRecord(id) == null)
                {
                    return MediaFolderErrorCodesExtension.MediaFolders(ErrorCodes.Get()).FOLDER_NOT_FOUND.GetAPIResult();
                }

                // A null, empty or whitespace-only colour leaves this null, which clears the
                // folder's colour instead of being rejected.
                string? stored = null;
                if (!string.IsNullOrEmpty(color))
                {
                    if (!IsHexColor(color))
                    {
                        return MediaFolderErrorCodesExtension.MediaFolders(ErrorCodes.Get()).FOLDER_COLOR_NOT_VALID.GetAPIResult();
                    }
                    // Stored in upper case, so "#a1b2c3" is saved and returned as "#A1B2C3".
                    stored = color.ToUpperInvariant();
                }

                APIResult updateResult = await UpdateRecord("OBROVIK_PROVIDER_MEDIA_FOLDERS", id, new Dictionary<string, object?> { { "Color", stored } });
                if (!updateResult.Success)
                {
                    // A failed database update is returned unchanged, so callers see the database
                    // provider's error code.
                    return updateResult;
                }

                return MediaFolderSuccessCodesExtension.MediaFolders(SuccessCodes.Get()).FOLDER_COLOR_UPDATED.GetAPIResult(new Dictionary<string, object?> { { "Id", id }, { "Color", stored } });
            }
            catch (TalteRexException ex) { return ex.GetAPIResult(); }
            catch (Exception ex) { return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message); }
        }

        private static bool IsHexColor(string value)
        {
            // Accepts exactly '#' plus six hex digits of either case: "#1a2B3c" passes, while
            // "#FFF" (too short) and "#12345G" (bad digit) fail.
            return value.Length == 7 && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit);
        }

        private async Task<HashSet<Guid>> LoadFavoriteFolderIds(Guid userId)
        {
            // A caller without a user id gets an empty set and no database call is made.
            if (userId == Guid.Empty)
            {
                return new HashSet<Guid>();
            }

            APIResult favoritesResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PROVIDER_MEDIA_FOLDER_FAVORITES",
                    Parameters = FavoriteConditions(null, userId)
                }
            });

            // A failed lookup has no list as data and yields an empty set, and rows whose FolderId
            // cannot be read as a Guid are skipped.
            return ((favoritesResult.Data as List<Dictionary<string, object?>>) ?? new List<Dictionary<string, object?>>())
                .Select(row => RecordFieldToGuid(row, "FolderId"))
                .Where(folderId => folderId.HasValue)
                .Select(folderId => folderId!.Value)
                .ToHashSet();
        }

        private async Task<APIResult> DeleteFolderFavorites(Guid folderId, Guid? userId = null)
        {
            // The same conditions serve both the lookup and the delete, so the delete removes
            // exactly the rows that were found. With a null userId only FolderId is matched, which
            // removes every user's favourite of that folder.
            List<DatabaseQuerySearchItem> conditions = FavoriteConditions(folderId, userId);
            APIResult lookupResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PROVIDER_MEDIA_FOLDER_FAVORITES",
                    Parameters = conditions
                }
            });
            if (!lookupResult.Success)
            {
                // Nothing to delete counts as success: NO_DATA_FOUND maps to
                // FOLDER_FAVORITE_UPDATED, while any other lookup error is passed back unchanged.
                return lookupResult.ErrorCode == DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).NO_DATA_FOUND.Code
                    ? SuccessCodesExtensions.GetAPIResult(MediaFolderSuccessCodesExtension.MediaFolders(SuccessCodes.Get()).FOLDER_FAVORITE_UPDATED)
                    : lookupResult;
            }

            List<Dictionary<string, object?>>? matches = lookupResult.Data as List<Dictionary<string, object?>>;
            if (matches == null || matches.Count == 0)
            {
                return SuccessCodesExtensions.GetAPIResult(MediaFolderSuccessCodesExtension.MediaFolders(SuccessCodes.Get()).FOLDER_FAVORITE_UPDATED);
            }

            // The delete action's result is returned as is, so a delete failure surfaces as the
            // database provider's error.
            return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).DeleteRecordsByConditions,
                Data = new DeleteRecordsByConditionsModel
                {
                    Collection = "OBROVIK_PROVIDER_MEDIA_FOLDER_FAVORITES",
                    Parameters = conditions
                }
            });
        }

        /// <summary>
        /// Each non-null argument adds one equality condition, so both conditions together match a
        /// single user's favourite of a single folder.
        /// </summary>
        private static List<DatabaseQuerySearchItem> FavoriteConditions(Guid? folderId, Guid? userId)
        {
            var conditions = new List<DatabaseQuerySearchItem>();
            if (folderId.HasValue)
            {
                conditions.Add(new DatabaseQuerySearchItem
                {
                    Name = "FolderId",
                    Condition = AttributeCondition.Equal,
                    CaseSensitive = false,
                    Value = folderId.Value
                });
            }

            if (userId.HasValue)
            {
                conditions.Add(new DatabaseQuerySearchItem
                {
                    Name = "UserId",
                    Condition = AttributeCondition.Equal,
                    CaseSensitive = false,
                    Value = userId.Value
                });
            }

            return conditions;
        }

        private static List<DatabaseQuerySearchItem> FolderScopeParameters(IFolderScopedRequest? request)
        {
            // An unscoped request adds no condition, so the query covers every folder; only
            // ScopeToFolder set to true narrows it.
            if (request == null || request.ScopeToFolder != true)
            {
                return new List<DatabaseQuerySearchItem>();
            }

            return new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem
                {
                    Name = "FolderId",
                    Condition = AttributeCondition.Equal,
                    CaseSensitive = false,
                    Value = NullIfEmpty(request.FolderId)
                }
            };
        }

        private async Task<List<Dictionary<string, object?>>> LoadFolders()
        {
            // No parameters are passed, so the whole folder collection is fetched each time, and
            // every folder check in this class works on that full list.
            APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).GetRecords,
                Data = new GetRecordsModel { Collection = "OBROVIK_PROVIDER_MEDIA_FOLDERS" }
            });

            // A failed read gives an empty list, so lookups built on it report "not found" rather
            // than an error.
            return result.Data as List<Dictionary<string, object?>> ?? new List<Dictionary<string, object?>>();
        }

        private async Task<Dictionary<string, object?>?> GetFolderRecord(Guid id)
        {
            // Linear search over the full list; the first record whose Id matches wins.
            return (await LoadFolders()).FirstOrDefault(folder =>
                RecordFieldToGuid(folder, nameof(Representation.Id)) == id);
        }

        private static Dictionary<Guid, Dictionary<string, object?>> IndexFoldersById(List<Dictionary<string, object?>> folders)
        {
            var index = new Dictionary<Guid, Dictionary<string, object?>>();
            // Records whose Id is not a Guid are left out, and on duplicate ids the later record
            // replaces the earlier one.
            foreach (Dictionary<string, object?> folder in folders)
            {
                Guid? id = RecordFieldToGuid(folder, nameof(Representation.Id));
                if (id.HasValue)
                {
                    index[id.Value] = folder;
                }
            }
            return index;
        }

        /// <summary>
        /// Walks the parent chain from <paramref name="candidate"/> and reports whether it
        /// reaches <paramref name="folderId"/> (or starts from it). The visited set guards
        /// against pre-existing cycles in the data.
        /// </summary>
        private static bool IsSameOrDescendant(List<Dictionary<string, object?>> folders, Guid candidate, Guid folderId)
        {
            Dictionary<Guid, Dictionary<string, object?>> index = IndexFoldersById(folders);
            var visited = new HashSet<Guid>();
            Guid? current = candidate;

            // Example: C has parent B, B has parent A; with candidate C and folderId A the walk
            // visits C, B, A and returns true. When visited.Add fails because an id repeats, the
            // loop stops, so a cycle in the data cannot loop forever.
            while (current != null && visited.Add(current.Value))
            {
                if (current.Value == folderId)
                {
                    return true;
                }
                // A parent id that matches no loaded folder ends the walk with false.
                if (!index.TryGetValue(current.Value, out Dictionary<string, object?>? folder))
                {
                    break;
                }
                // A top-level folder has no ParentId, which makes current null and ends the loop.
                current = RecordFieldToGuid(folder, nameof(MediaFolderRepresentation.ParentId));
            }

            return false;
        }

        private static bool IsFolderNameTaken(List<Dictionary<string, object?>> folders, Guid? parentId, string name, Guid? excludeId = null)
        {
            // Only siblings count: folders under the same parent, where null means top level. The
            // folder named by excludeId is ignored so a rename to its own name passes. Stored
            // names are trimmed and compared ignoring case, but the given name is not trimmed, so
            // callers must trim it first; for example, "docs" matches a stored " Docs ".
            return folders.Any(folder =>
                RecordFieldToGuid(folder, nameof(MediaFolderRepresentation.ParentId)) == parentId &&
                RecordFieldToGuid(folder, nameof(Representation.Id)) != excludeId &&
                string.Equals(RecordFieldToString(folder, nameof(Representation.Name))?.Trim(), name, StringComparison.OrdinalIgnoreCase));
        }

        private static APIResult? ValidateFolderName(string name)
        {
            // A whitespace-only name counts as missing.
            if (string.IsNullOrWhiteSpace(name))
            {
                return MediaFolderErrorCodesExtension.MediaFolders(ErrorCodes.Get()).FOLDER_NAME_REQUIRED.GetAPIResult();
            }
            // Length is measured on the string as passed, so any whitespace the caller left in
            // counts toward the limit.
            if (name.Length > FolderNameMaxLength)
            {
                return MediaFolderErrorCodesExtension.MediaFolders(ErrorCodes.Get()).FOLDER_NAME_TOO_LONG.GetAPIResult();
            }
            // Null means valid, so callers return any non-null result directly.
            return null;
        }

        private static Guid? NullIfEmpty(Guid? id)
        {
            // Maps Guid.Empty to null so "no parent" has a single form; a null input stays null.
            return id == Guid.Empty ? null : id;
        }

        private async Task<APIResult> UpdateRecord(string collection, Guid id, Dictionary<string, object?> data)
        {
            // The database action's result is returned unchanged, including its error code on
            // failure.
            return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).UpdateRecordById,
                Data = new UpdateRecordByIdModel { Collection = collection, Id = id, Data = data }
            });
        }

        /// <summary>
        /// Returns every media record created by the caller, regardless of Private/Public visibility, so the
        /// caller's own (private) items show up in their own listing. The records are scoped by CreatedBy.
        /// </summary>
        public async Task<APIResult> GetCurrentUserMedia()
        {
            try
            {
                Guid userId = await GetCurrentUserId();
                // A request without a resolvable user gets SESSION_NOT_FOUND instead of a query on
                // the empty id.
                if (userId == Guid.Empty)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).SESSION_NOT_FOUND.GetAPIResult();
                }

                return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).GetRecords,
                    Data = new GetRecordsModel
                    {
                        Collection = "OBROVIK_PROVIDER_MEDIA_MEDIA",
                        Parameters = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                // Only ownership filters the query; the Visibility attribute is
                                // not checked because every returned row belongs to the caller.
                                Name = "CreatedBy",
                                Condition = AttributeCondition.Equal,
                                Value = userId
                            }
                        }
                    }
                });
            }
            catch (TalteRexException ex) { return ex.GetAPIResult(); }
            catch (Exception ex) { return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message); }
        }

        private async Task<Guid> GetCurrentUserId()
        {
            // With no HTTP context, an empty ClaimsPrincipal is sent, which here resolves to
            // Guid.Empty.
            APIResult userResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Actions.Get())).GetUserId,
                Data = new GetUserIdModel { User = _httpContextAccessor.HttpContext?.User ?? new ClaimsPrincipal() }
            });
            // An unsuccessful result or data that is not a Guid both give Guid.Empty, which
            // callers treat as "not signed in".
            return userResult.Success && userResult.Data is Guid id ? id : Guid.Empty;
        }

        public override async Task OnAppReady()
        {
            // Make sure the Visibility attribute exists on the media collection.
            try
            {
                APIResult visibilityResult = await AddAttributeIfMissing(_componentContext, "OBROVIK_PROVIDER_MEDIA_MEDIA",
                    new AttributeInfo { Name = VisibilityAttribute, Datatype = AttributeDataType.ShortText, IsRequired = false });
                // Failures are only written to the console and never thrown, so application
                // startup goes on without the attribute.
                if (!visibilityResult.Success)
                {
                    Console.WriteLine("[Media] Could not add the Visibility attribute: " + visibilityResult.ErrorCode);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Media] Could not add the Visibility attribute: " + ex.Message);
            }
        }

        /// <summary>Normalizes a requested visibility to either <c>Public</c> or <c>Private</c>.
        /// Anything that is not exactly "private" (e.g. "public", null, empty) collapses
        /// to Public so the flag is always a clean two-value enum.</summary>
        internal static string NormalizeVisibility(string? visibility)
        {
            return string.Equals(visibility?.Trim(), PrivateVisibility, StringComparison.OrdinalIgnoreCase)
                ? PrivateVisibility
                : PublicVisibility;
        }

        /// <summary>Whether the current caller may read a media row. Public rows are readable by
        /// anyone. Private rows only by the owner (matches the CreatedBy ownership used
        /// elsewhere in this provider), a root user or a provider-internal caller.</summary>
        private bool CanReadMedia(Dictionary<string, object?> media)
        {
            // Public rows return before any user lookup; rows without a Visibility value count as
            // public.
            return !IsPrivate(media) || IsOwnerOrTrusted(media);
        }

        /// <summary>Whether the current caller may change a media row. Only the owner, a root user
        /// or a provider-internal caller may do this for private media; public media any caller can.</summary>
        private bool CanWriteMedia(Dictionary<string, object?> media)
        {
            // Uses the same rule as reading, so anyone who can see a private row can also change
            // it.
            return !IsPrivate(media) || IsOwnerOrTrusted(media);
        }

        /// <summary>Whether the current caller may change a media row's Visibility attribute. This is
        /// a privacy decision (making something private locks everyone else out), so it is limited to
        /// the owner, a root user or a provider-internal caller, whatever the current visibility.</summary>
        private bool CanChangeVisibility(Dictionary<string, object?> media)
        {
            return IsOwnerOrTrusted(media);
        }

        private static bool IsPrivate(Dictionary<string, object?> media)
        {
            // A missing key or null value means public; the value is compared as text ignoring
            // case, so "PRIVATE" also counts as private.
            return media.TryGetValue(VisibilityAttribute, out object? value)
                && string.Equals(value?.ToString(), PrivateVisibility, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsOwnerOrTrusted(Dictionary<string, object?> media)
        {
            // Explicit provider calls (no HTTP request, e.g. internal bootstrap) are trusted.
            if (ActionCallerContextAccessor.CurrentContext?.Type == CallerType.Component)
            {
                return true;
            }

            Guid currentUserId;
            try
            {
                // A lookup that throws the workspace exception denies access instead of letting
                // the error propagate.
                currentUserId = CurrentUserRecords.GetUserId(_httpContextAccessor.HttpContext?.User);
            }
            catch (TalteRexException)
            {
                return false;
            }

            if (currentUserId == Guid.Empty)
            {
                return false;
            }

            // Root users pass before ownership is checked, so they can reach any private row.
            if (_componentContext.Environment.IsRoot(currentUserId))
            {
                return true;
            }

            // CreatedBy is parsed from its text form, so it matches whether it is stored as a Guid
            // or a string; a missing or unparsable owner denies access.
            return media.TryGetValue("CreatedBy", out object? createdBy)
                && Guid.TryParse(createdBy?.ToString(), out Guid owner)
                && owner == currentUserId;
        }

        private static readonly string[] MediaSearchFields = { "Name", "Title", "Caption", "Description" };
    }
}
