/*
 * Handles role renaming and deletion, profile loading, user search and lookup by id, and reading
 * or updating the caller's own account, all through database provider actions. Each entry point
 * first resolves the caller through CurrentUserId, IsSignedIn or GetUserId, then checks the
 * request against records it reads, and ends with at most one update or delete request run through
 * _componentContext.Actions.RunAction. The two role methods share EditableRoleAsync, which returns
 * either the role with its organization id or a failure result to hand straight back. User lookups
 * load every user record and filter in memory. The account methods select the caller's row by Id
 * through EqualsCondition, drop the Password column when reading and keep only
 * CurrentAccountWritableColumns when writing.
 */
using System.Collections;
using System.Security.Claims;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using TalteRex.Plugin.Authentication.Identity.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
    public async Task<APIResult> UpdateRole(object obj)
    {
        // Only Id and Data of the request are used. The Name, Description and Level values are
        // read from the Data dictionary.
        UpdateRoleModel request = ActionHelper.DeserializeSingleValue<UpdateRoleModel>(obj);
        Guid roleId = request.Id;
        Dictionary<string, object?>? rawData = request.Data;
        HttpContext? context = _contextAccessor.HttpContext;

        // A missing or empty Data dictionary is rejected before any database read.
        if (rawData == null || rawData.Count == 0)
        {
            return IdentityAuthenticationPluginErrorCodeExtension
                .IdentityAuthentication(ErrorCodes.Get())
                .DATA_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
        }

        // The Name key must be present even when only Description or Level is being changed. A
        // null value under it becomes an empty string on the next line.
        if (!rawData.ContainsKey("Name"))
        {
            return IdentityAuthenticationPluginErrorCodeExtension
                .IdentityAuthentication(ErrorCodes.Get())
                .ROLE_NAME_REQUIRED.GetAPIResult(nameof(UpdateRoleModel.Name));
        }

        string updatedRoleName = rawData["Name"]?.ToString()?.Trim() ?? string.Empty;
        // The caller id is Guid.Empty when there is no signed-in principal. EditableRoleAsync then
        // decides whether that caller may edit the role.
        Guid callerId = CurrentUserId();
        (Dictionary<string, object?>? editableRole, Guid organizationId, APIResult failure) =
            await EditableRoleAsync(roleId, callerId);

        // A null role means EditableRoleAsync refused or could not find it, and its failure result
        // is returned unchanged.
        if (editableRole == null)
        {
            return failure;
        }

        bool isStandard = FlagOf(editableRole, "IsStandard");

        // This check runs only when the name actually changes, compared without case. Renaming
        // "Editors" to "editors" skips it. A real rename is refused if the role is standard or if
        // the new name is a standard role name, and both cases use ROLE_NAME_ALREADY_EXISTS.
        if (!string.Equals(TextOf(editableRole, "Name"), updatedRoleName, StringComparison.OrdinalIgnoreCase)
            && (isStandard || IsStandardRoleName(updatedRoleName)))
        {
            return IdentityAuthenticationPluginErrorCodeExtension
                .IdentityAuthentication(ErrorCodes.Get())
                .ROLE_NAME_ALREADY_EXISTS.GetAPIResult(nameof(UpdateRoleModel.Name));
        }

        // With no organization, the duplicate search covers all roles that pass IsInstanceRole.
        // Otherwise it covers only that organization's roles. The role being edited is excluded by
        // id, so keeping its own name never counts as taken.
        bool nameTaken = organizationId == Guid.Empty
            ? (await AllRolesAsync()).Any(role => IsInstanceRole(role)
                && IdOf(role, "Id") != roleId
                && string.Equals(TextOf(role, "Name"), updatedRoleName, StringComparison.OrdinalIgnoreCase))
            : (await RolesOfOrganizationAsync(organizationId)).Any(role =>
                IdOf(role, "Id") != roleId
                && string.Equals(TextOf(role, "Name"), updatedRoleName, StringComparison.OrdinalIgnoreCase));

        if (nameTaken)
        {
            return IdentityAuthenticationPluginErrorCodeExtension
                .IdentityAuthentication(ErrorCodes.Get())
                .ROLE_NAME_ALREADY_EXISTS.GetAPIResult(nameof(UpdateRoleModel.Name));
        }

        Dictionary<string, object?> changes = new()
        {
            ["Name"] = updatedRoleName
        };

        // Description is changed only when its key is sent. A null value is stored as an empty
        // string.
        if (rawData.TryGetValue("Description", out object? description))
        {
            changes["Description"] = description?.ToString() ?? "";
        }

        // Level is applied only when its value parses as an int. A missing or unparsable value
        // such as "high" leaves the level unchanged without an error. A parsed level must pass
        // MayHandleRoleLevelsAsync before it is added.
        if (int.TryParse(rawData.GetValueOrDefault("Level")?.ToString(), out int level))
        {
            if (!await MayHandleRoleLevelsAsync(callerId, organizationId, new[] { level }))
            {
                return AuthenticationErrorCodesExtension
                    .Authentication(ErrorCodes.Get())
                    .ORGANIZATION_PERMISSION_DENIED.GetAPIResult("Level");
            }

            changes["Level"] = level;
        }

        // Only the keys collected in changes are sent, so other role columns keep their stored
        // values.
        TalteRexComponentActionRequest updateRequest = new()
        {
            Action = DatabaseProviderActionsExtension
                .Database(ProviderActionsExtension.Provider(Actions.Get()))
                .UpdateRecordById,
            Data = new UpdateRecordByIdModel
            {
                Collection = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES",
                Id = roleId,
                Data = changes
            }
        };

        return await _componentContext.Actions.RunAction(updateRequest);
    }

    public async Task<APIResult> DeleteRole(object obj)
    {
        DeleteRoleModel? request = ActionHelper.DeserializeSingleValue<DeleteRoleModel>(obj);
        // A null request becomes Guid.Empty, and EditableRoleAsync decides the outcome for that
        // id.
        Guid roleId = request?.Id ?? Guid.Empty;
        (Dictionary<string, object?>? role, _, APIResult failure) = await EditableRoleAsync(roleId, CurrentUserId());

        if (role == null)
        {
            return failure;
        }

        // Standard roles can never be deleted.
        if (FlagOf(role, "IsStandard"))
        {
            return AuthenticationErrorCodesExtension
                .Authentication(ErrorCodes.Get())
                .ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
        }

        // An instance-level role named SystemAdministratorRoleName is also protected, compared
        // without case. Both refusals return ORGANIZATION_PERMISSION_DENIED.
        if (IsInstanceRole(role)
            && string.Equals(TextOf(role, "Name"), SystemAdministratorRoleName, StringComparison.OrdinalIgnoreCase))
        {
            return AuthenticationErrorCodesExtension
                .Authentication(ErrorCodes.Get())
                .ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
        }

        TalteRexComponentActionRequest deleteRequest = new()
        {
            Action = DatabaseProviderActionsExtension
                .Database(ProviderActionsExtension.Provider(Actions.Get()))
                .DeleteRecordById,
            Data = new DeleteRecordByIdModel
            {
                Collection = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES",
                Id = roleId
            }
        };

        return await _componentContext.Actions.RunAction(deleteRequest);
    }

    public async Task<APIResult> GetUserProfile()
    {
        HttpContext? context = _contextAccessor.HttpContext;
        APIResult idResult = GetUserId(context!.User);
        // The id arrives as text in Data and is parsed with Guid.Parse. A null Data gives
        // Guid.Empty, so the query then looks for profiles whose User is Guid.Empty.
        Guid userId = idResult.Data != null ? Guid.Parse(idResult.Data?.ToString()!) : Guid.Empty;
        List<DatabaseQuerySearchItem>? parameters = new()
        {
            new DatabaseQuerySearchItem
            {
                Name = "User",
                Condition = AttributeCondition.Equal,
                Value = userId,
                CaseSensitive = false
            }
        };
        // The profile query matches on the User column and passes the current HttpContext along.
        return await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES", parameters, null, context);
    }

    public async Task<APIResult> SearchUsers(SearchUsersModel request)
    {
        try
        {
            if (!IsSignedIn())
            {
                return AuthenticationErrorCodesExtension
                    .Authentication(ErrorCodes.Get())
                    .SESSION_NOT_FOUND.GetAPIResult();
            }

            string query = request?.Query?.Trim() ?? string.Empty;
            // A null Limit uses MaxUserSearchResults, and any value is clamped into
            // 1..MaxUserSearchResults. For example, a Limit of 0 returns at most one user.
            int limit = Math.Clamp(request?.Limit ?? MaxUserSearchResults, 1, MaxUserSearchResults);
            HashSet<Guid> members = await DirectoryMemberIdsAsync(request?.OrganizationId);
            // Users must first be in the directory member set. They then match when the query is
            // empty, or when it appears without case in Username, Fullname or Email. Records that
            // do not map to a summary, and the root user, are dropped.
            IEnumerable<UserSummary?> candidates = (await GetAllUserRecords())
                .Where(user => members.Contains(IdOf(user, "Id")))
                .Where(user => query.Length == 0
                    || ContainsIgnoreCase(user, "Username", query)
                    || ContainsIgnoreCase(user, "Fullname", query)
                    || ContainsIgnoreCase(user, "Email", query))
                .Select(ToUserSummary)
                .Where(user => user != null && !_componentContext.Environment.IsRoot(user.Id));

            // Sorting happens before Take, so the limit keeps the alphabetically first matches by
            // display name rather than the first ones loaded.
            List<UserSummary> users = candidates
                .OrderBy(user => user.DisplayName, StringComparer.OrdinalIgnoreCase)
                .Take(limit)
                .ToList();

            return AuthenticationSuccessCodeExtension.Authentication(SuccessCodes.Get())
                .USERS_LOADED.GetAPIResult(users);
        }
        catch (TalteRexException exception)
        {
            // Workspace exceptions keep their own result. Any other exception is logged and
            // reported as GENERIC with its message.
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, exception.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
        }
    }

    public async Task<APIResult> GetUsersByIds(GetUsersByIdsModel request)
    {
        try
        {
            if (!IsSignedIn())
            {
                return AuthenticationErrorCodesExtension
                    .Authentication(ErrorCodes.Get())
                    .SESSION_NOT_FOUND.GetAPIResult();
            }

            // Empty ids are dropped and Take(200) runs before duplicates are removed. Two hundred
            // copies of one id therefore yield a set of one, and ids after the 200th are ignored.
            HashSet<Guid> ids = (request?.Ids ?? new List<Guid>())
                .Where(id => id != Guid.Empty)
                .Take(200)
                .ToHashSet();

            // An empty id set returns an empty success list without reading any user records.
            if (ids.Count == 0)
            {
                return AuthenticationSuccessCodeExtension.Authentication(SuccessCodes.Get())
                    .USERS_LOADED.GetAPIResult(new List<UserSummary>());
            }

            // Only the users a caller shares an organization with may be looked up.
            HashSet<Guid> visible = await UsersSharingAnOrganizationAsync(CurrentUserId());
            // Requested ids outside the visible set are silently removed rather than reported.
            ids.IntersectWith(visible);

            // Results follow the order in which GetAllUserRecords returns them, not the order
            // requested. Unknown or hidden ids are simply absent.
            List<UserSummary>? users = (await GetAllUserRecords())
                .Select(ToUserSummary)
                .Where(user => user != null && ids.Contains(user.Id))
                .ToList();

            return AuthenticationSuccessCodeExtension.Authentication(SuccessCodes.Get())
                .USERS_LOADED.GetAPIResult(users);
        }
        catch (TalteRexException exception)
        {
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, exception.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
        }
    }

    private Guid CurrentUserId()
    {
        ClaimsPrincipal? principal = _contextAccessor.HttpContext?.User;
        // Only a boxed Guid in the result's Data counts as an id. A missing principal or any other
        // value gives Guid.Empty.
        return principal != null && GetUserId(principal).Data is Guid id ? id : Guid.Empty;
    }

    /// <summary>
    /// Builds a single case-insensitive equality condition. It serves both as a record query filter
    /// and as the update condition for the caller's own row.
    /// </summary>
    private static List<DatabaseQuerySearchItem> EqualsCondition(string name, object value)
    {
        return new List<DatabaseQuerySearchItem>
        {
            new DatabaseQuerySearchItem
            {
                Name = name,
                Condition = AttributeCondition.Equal,
                Value = value,
                CaseSensitive = false
            }
        };
    }

    /// <summary>
    /// The first record of an action result, or null when the call failed or returned nothing.
    /// </summary>
    private static Dictionary<string, object?>? FirstRecord(APIResult result)
    {
        if (!result.Success || result.Data is not IEnumerable records)
        {
            return null;
        }

        // Rows that are not string-keyed dictionaries are skipped, and the first remaining row is
        // returned.
        return records.OfType<Dictionary<string, object?>>().FirstOrDefault();
    }

    public async Task<APIResult> GetCurrentAccount()
    {
        try
        {
            Guid userId = CurrentUserId();
            if (userId == Guid.Empty)
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get())
                    .SESSION_NOT_FOUND.GetAPIResult();
            }

            APIResult result = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                EqualsCondition(nameof(IdentityAuthenticationPluginUser.Id), userId));

            Dictionary<string, object?>? account = FirstRecord(result);
            // A failed lookup is returned as it is. A successful lookup with no row becomes
            // USER_NOT_FOUND.
            if (account == null)
            {
                return result.Success
                    ? AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult()
                    : result;
            }

            // The lookup result is reused with its success and code intact. Only its Data is
            // replaced by a copy of the first row without the Password key, matched in any casing.
            result.Data = account
                .Where(pair => !string.Equals(pair.Key, nameof(IdentityAuthenticationPluginUser.Password), StringComparison.OrdinalIgnoreCase))
                .ToDictionary(pair => pair.Key, pair => pair.Value);

            return result;
        }
        catch (TalteRexException exception)
        {
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, exception.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
        }
    }

    public async Task<APIResult> UpdateCurrentAccount(UpdateCurrentAccountModel request)
    {
        try
        {
            Guid userId = CurrentUserId();
            if (userId == Guid.Empty)
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get())
                    .SESSION_NOT_FOUND.GetAPIResult();
            }

            // Keys are kept only if they match a writable column without case, and each is renamed
            // to that column's own spelling. If two sent keys differ only in case, such as
            // "username" and "Username", ToDictionary throws and the generic catch answers
            // GENERIC.
            Dictionary<string, object?> data = (request?.Data ?? new Dictionary<string, object?>())
                .Where(pair => CurrentAccountWritableColumns.Contains(pair.Key, StringComparer.OrdinalIgnoreCase))
                .ToDictionary(
                    pair => CurrentAccountWritableColumns.First(column =>
                        string.Equals(column, pair.Key, StringComparison.OrdinalIgnoreCase)),
                    pair => ToAccountColumnValue(pair.Key, pair.Value));

            // A request with no writable column fails before any database call.
            if (data.Count == 0)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Nothing to update");
            }

            if (data.TryGetValue(nameof(IdentityAuthenticationPluginUser.Username), out object? username))
            {
                string name = username?.ToString()?.Trim() ?? string.Empty;
                // A blank or whitespace-only username is rejected with the same code used for a
                // name already in use.
                if (name.Length == 0)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get())
                        .USERNAME_ALREADY_IN_USE.GetAPIResult(nameof(IdentityAuthenticationPluginUser.Username));
                }

                APIResult taken = await GetRecordsActionResult(
                    "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                    EqualsCondition(nameof(IdentityAuthenticationPluginUser.Username), name));

                // A matching row counts as another user's when it lacks an Id, has an Id that is
                // not a Guid, or has a different Id. Keeping one's own username therefore passes.
                // An unsuccessful lookup counts as not taken.
                bool isTakenByAnother = taken.Success
                    && taken.Data is IEnumerable records
                    && records.OfType<Dictionary<string, object?>>().Any(row =>
                        !row.TryGetValue(nameof(IdentityAuthenticationPluginUser.Id), out object? id)
                        || !Guid.TryParse(id?.ToString(), out Guid recordId)
                        || recordId != userId);

                if (isTakenByAnother)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get())
                        .USERNAME_ALREADY_IN_USE.GetAPIResult(nameof(IdentityAuthenticationPluginUser.Username));
                }

                // The trimmed name replaces the converted value, so stored usernames carry no
                // surrounding spaces.
                data[nameof(IdentityAuthenticationPluginUser.Username)] = name;
            }

            // The update is limited by an Id equality condition, so only the caller's row is
            // written.
            TalteRexComponentActionRequest updateRequest = new()
            {
                Action = DatabaseProviderActionsExtension
                    .Database(ProviderActionsExtension.Provider(Actions.Get()))
                    .UpdateRecordsByConditions,
                Data = new UpdateRecordsByConditionsModel
                {
                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                    Parameters = EqualsCondition(nameof(IdentityAuthenticationPluginUser.Id), userId),
                    Data = data
                }
            };

            return await _componentContext.Actions.RunAction(updateRequest);
        }
        catch (TalteRexException exception)
        {
            return exception.GetAPIResult();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, exception.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
        }
    }

    /// <summary>
    /// Unwraps a JSON value: an array becomes a byte array, a string its text, anything else
    /// its JSON text. The photo column becomes a binary column value; every other column is
    /// passed on as text.
    /// </summary>
    private static object? ToAccountColumnValue(string column, object? value)
    {
        if (value is JsonElement element)
        {
            // Array items that are not readable as a byte become 0. For example, [1, 300, "x"]
            // becomes [1, 0, 0]. Other kinds fall back to their JSON text, so the number 42
            // becomes "42".
            value = element.ValueKind switch
            {
                JsonValueKind.Undefined or JsonValueKind.Null => null,
                JsonValueKind.String => element.GetString(),
                JsonValueKind.Array => element.EnumerateArray()
                    .Select(item => item.ValueKind == JsonValueKind.Number && item.TryGetByte(out byte bit) ? bit : (byte)0)
                    .ToArray(),
                _ => element.ToString()
            };
        }

        // Every column except Photo is stored as text. A null value stays null.
        if (!string.Equals(column, nameof(IdentityAuthenticationPluginUser.Photo), StringComparison.OrdinalIgnoreCase))
        {
            return value?.ToString();
        }

        // The unwrapped photo value is handed to ToBinaryColumnValue for the binary column.
        return ToBinaryColumnValue(value);
    }
}
