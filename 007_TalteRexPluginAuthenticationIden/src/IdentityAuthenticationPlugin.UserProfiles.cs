/*
 * Reads and writes user profile, account, role and directory data through database component
 * actions, and reshapes the records it returns. A profile upsert keeps only writable columns,
 * converts a cover photo to bytes, then updates the caller's existing profile row or inserts a new
 * one keyed by the user id. Email lookups and user listings load every user record and filter them
 * in memory against the organization's member ids. Listed users become summaries with a display
 * name and a photo data URL whose type comes from the leading bytes. Each public method returns a
 * TalteRexException as its own result and logs any other exception before returning a generic
 * error.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
    /// <summary>
    /// Turns a stored or submitted value into a byte array or null. A JsonElement is unwrapped
    /// first: a JSON string becomes text, and a JSON array becomes bytes where any element that is
    /// not a byte, such as 300 or "x", becomes 0. JSON objects, numbers and booleans become null.
    /// </summary>
    private static object? ToBinaryColumnValue(object? value)
    {
        if (value is JsonElement json)
        {
            value = json.ValueKind switch
            {
                JsonValueKind.String => json.GetString(),
                JsonValueKind.Array => json.EnumerateArray().Select(x => x.TryGetByte(out var byteValue) ? byteValue : (byte)0).ToArray(),
                JsonValueKind.Null => null,
                _ => null
            };
        }

        // For a data URL such as "data:image/png;base64,AAAA", only the text after the first comma
        // is decoded. Other non-empty strings are decoded whole, and invalid base64 gives null
        // through TryFromBase64. Convert.ToByte throws on out-of-range items, and the caller's
        // generic handler catches that.
        return value switch
        {
            null => null,
            byte[] bytes => bytes,
            IEnumerable<object> values => values.Select(x => Convert.ToByte(x)).ToArray(),
            string text when text.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && text.Contains(',') => TryFromBase64(text[(text.IndexOf(',') + 1)..]),
            string text when text.Length > 0 => TryFromBase64(text),
            _ => null
        };
    }

    public async Task<APIResult> UpsertCurrentUserProfile(UpsertCurrentUserProfileModel request)
    {
        try
        {
            var userId = CurrentUserId();
            // Guid.Empty means no user could be read from the session, so nothing is written.
            if (userId == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().SESSION_NOT_FOUND.GetAPIResult("");
            }

            // Keys are kept only if they match a writable column case-insensitively, and they are
            // renamed to that column's own casing. Two keys that differ only in case map to the
            // same column and make ToDictionary throw. A JSON null becomes a real null, and
            // CoverPhoto goes through ToBinaryColumnValue. A null request writes an empty set of
            // fields.
            var data = (request?.Data ?? new Dictionary<string, object?>())
                .Where(pair => CurrentUserProfileWritableColumns.Contains(pair.Key, StringComparer.OrdinalIgnoreCase))
                .ToDictionary(
                    pair => CurrentUserProfileWritableColumns.First(c => string.Equals(c, pair.Key, StringComparison.OrdinalIgnoreCase)),
                    pair => string.Equals(pair.Key, "CoverPhoto", StringComparison.OrdinalIgnoreCase)
                        ? ToBinaryColumnValue(pair.Value)
                        : pair.Value is JsonElement jsonValue && jsonValue.ValueKind == JsonValueKind.Null
                            ? null
                            : pair.Value);

            // The same condition drives both the lookup and the update, so the update can touch
            // only rows owned by the caller.
            var mine = EqualsCondition(UserRoleName, userId);

            var existing = FirstRecord(await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES", mine));
            if (existing != null)
            {
                // The update sends only the filtered fields and does not set the owner column.
                return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                    Data = new UpdateRecordsByConditionsModel
                    {
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES",
                        Parameters = mine,
                        Data = data
                    }
                });
            }

            // The owner column is set after filtering, so it replaces any submitted value stored
            // under that exact key.
            data[UserRoleName] = userId;
            return await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES", data, userId);
        }
        catch (TalteRexException x)
        {
            return x.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    public async Task<APIResult> GetUserProfileById(GetUserProfileByIdModel request)
    {
        try
        {
            // A null request or an empty id is rejected before any query runs.
            if (request == null || request.UserId == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult("");
            }

            var query = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES",
                EqualsCondition(UserRoleName, request.UserId));
            var record = FirstRecord(query);
            // When a row is found, Data becomes that single record instead of the query's
            // collection. Otherwise the query result is returned unchanged, so a missing profile
            // is not turned into an error here.
            if (record != null)
            {
                query.Data = record;
            }

            return query;
        }
        catch (TalteRexException x)
        {
            return x.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    public async Task<APIResult> ListRoles()
    {
        try
        {
            // Returns every role record with no filtering.
            return await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_ROLES");
        }
        catch (TalteRexException x)
        {
            return x.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    public async Task<APIResult> FindUserIdByEmail(FindUserIdByEmailModel request)
    {
        try
        {
            // Emails are compared after normalization on both sides. When the normalized address
            // is empty, the lookup is skipped and the result carries Guid.Empty with success.
            var email = NormalizeEmail(request?.Email);
            var id = Guid.Empty;
            if (email.Length > 0)
            {
                var members = await DirectoryMemberIdsAsync(request?.OrganizationId);
                // A matching email counts only if that user's id is also in the member set for the
                // requested organization.
                var match = (await GetAllUserRecords()).FirstOrDefault(u =>
                    NormalizeEmail(TextOf(u, "Email")) == email && members.Contains(IdOf(u, "Id")));
                id = IdOf(match, "Id");
            }

            // Success is true even when no user matches, so callers must inspect the returned id.
            return new APIResult { Success = true, Data = id };
        }
        catch (TalteRexException x)
        {
            return x.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    public async Task<APIResult> GetUserAccessInfo(GetUserAccessInfoModel request)
    {
        try
        {
            var userId = request?.UserId ?? Guid.Empty;
            // An empty id skips the query, and the user is then reported as not existing.
            var user = userId == Guid.Empty
                ? null
                : FirstRecord(await GetRecordsActionResult(
                    "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                    EqualsCondition("Id", userId)));
            var roleIds = new List<Guid>();
            if (user != null)
            {
                var rolesResult = await GetRecordsActionResult(
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES",
                    EqualsCondition(UserRoleName, userId));
                // If the role query fails, no roles are returned. Rows that are not dictionaries
                // are skipped, as are Role values that do not parse or are Guid.Empty. Duplicate
                // role ids are kept.
                if (rolesResult.Success && rolesResult.Data is System.Collections.IEnumerable roles)
                {
                    foreach (var row in roles.OfType<Dictionary<string, object>>())
                    {
                        if (Guid.TryParse(row.GetValueOrDefault("Role")?.ToString(), out var roleId) && roleId != Guid.Empty)
                        {
                            roleIds.Add(roleId);
                        }
                    }
                }
            }

            // An unknown user still gets a success result, with Exists false and an empty RoleIds
            // list.
            return new APIResult
            {
                Success = true,
                Data = new Dictionary<string, object?>
                {
                    { "Exists", user != null },
                    { "EmailVerified", user != null && bool.TryParse(user.GetValueOrDefault("EmailVerified")?.ToString(), out var verified) && verified },
                    { "RoleIds", roleIds }
                }
            };
        }
        catch (TalteRexException x)
        {
            return x.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    public async Task<APIResult> GetUserAccountById(GetUserAccountByIdModel request)
    {
        try
        {
            var userId = request?.UserId ?? Guid.Empty;
            if (userId == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult("");
            }

            var result = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                EqualsCondition("Id", userId));
            var record = FirstRecord(result);
            // A failed query is passed through as is. Only a successful query with no row becomes
            // USER_NOT_FOUND.
            if (record == null)
            {
                return result.Success ? ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult("") : result;
            }

            // The Password column is dropped case-insensitively, and every other column is copied
            // into a new dictionary.
            result.Data = record
                .Where(pair => !string.Equals(pair.Key, "Password", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(pair => pair.Key, pair => pair.Value);
            return result;
        }
        catch (TalteRexException x)
        {
            return x.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    public async Task<APIResult> ListUsers(ListUsersModel request)
    {
        try
        {
            // A component caller without a session may list users only when it names a non-empty
            // organization.
            var componentCaller = IsComponentCaller() && (request?.OrganizationId ?? Guid.Empty) != Guid.Empty;
            if (!IsSignedIn() && !componentCaller)
            {
                return ErrorCodes.Get().Authentication().SESSION_NOT_FOUND.GetAPIResult("");
            }

            var query = request?.Query?.Trim() ?? "";
            // A negative Skip becomes 0. Take is clamped to 1 through MaxListUsersPage, so a Take
            // of 0 becomes 1 and a missing Take gives a full page.
            var skip = Math.Max(request?.Skip ?? 0, 0);
            var take = Math.Clamp(request?.Take ?? MaxListUsersPage, 1, MaxListUsersPage);
            var members = await DirectoryMemberIdsAsync(request?.OrganizationId);

            // Users pass through in this order: organization membership, then a case-insensitive
            // substring match on username, full name or email, then conversion to a summary.
            // Records without a parseable Id are dropped, root users are excluded, and the rest
            // are sorted by display name.
            var matches = (await GetAllUserRecords())
                .Where(user => members.Contains(IdOf(user, "Id")))
                .Where(user => query.Length == 0
                    || ContainsIgnoreCase(user, "Username", query)
                    || ContainsIgnoreCase(user, "Fullname", query)
                    || ContainsIgnoreCase(user, "Email", query))
                .Select(ToUserSummary)
                .Where(user => user != null && !_componentContext.Environment.IsRoot(user.Id))
                .OrderBy(user => user!.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Total counts all matches before paging. For example, 30 matches with Skip 20 and
            // Take 25 return 10 users with Total 30.
            return SuccessCodes.Get().Authentication().USERS_LOADED.GetAPIResult(
                new { Users = matches.Skip(skip).Take(take).ToList(), Total = matches.Count });
        }
        catch (TalteRexException x)
        {
            return x.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    private bool IsSignedIn()
    {
        var principal = _contextAccessor.HttpContext?.User;
        // The caller counts as signed in only when GetUserId yields a non-empty Guid for the
        // current principal.
        return principal != null && GetUserId(principal).Data is Guid id && id != Guid.Empty;
    }

    private async Task<List<Dictionary<string, object>>> GetAllUserRecords()
    {
        // A failed query, or Data of any other type, yields an empty list, so callers see no users
        // rather than an error.
        return (await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS")).Data as List<Dictionary<string, object>>
            ?? new List<Dictionary<string, object>>();
    }

    private static bool ContainsIgnoreCase(Dictionary<string, object> user, string key, string query)
    {
        // Missing keys and null values never match.
        return user.TryGetValue(key, out var value) && value?.ToString()?.Contains(query, StringComparison.OrdinalIgnoreCase) == true;
    }

    private static string? ToPhotoDataUrl(object? value)
    {
        // Strings that start with "http" or "data:" are not decoded. They are returned unchanged
        // further down.
        byte[] bytes = value switch
        {
            byte[] raw => raw,
            string text when text.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("data:", StringComparison.OrdinalIgnoreCase) => null,
            string text when text.Length > 0 => TryFromBase64(text),
            _ => null
        };

        // Empty or undecodable input yields null unless it was one of those URL strings.
        if (bytes == null || bytes.Length == 0)
        {
            return value is string text && (text.StartsWith("http", StringComparison.OrdinalIgnoreCase) || text.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                ? text
                : null;
        }

        // The content type comes from the known leading-byte signatures of JPEG, PNG, GIF and
        // WebP. Any other bytes are labeled image/jpeg.
        var contentType = bytes.Length switch
        {
            >= 3 when bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF => "image/jpeg",
            >= 4 when bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47 => "image/png",
            >= 3 when bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46 => "image/gif",
            >= 12 when bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46
                && bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50 => "image/webp",
            _ => "image/jpeg"
        };

        return "data:" + contentType + ";base64," + Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// Only FormatException is caught. Invalid base64 yields null instead of throwing.
    /// </summary>
    private static byte[] TryFromBase64(string text)
    {
        try
        {
            return Convert.FromBase64String(text);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static UserSummary? ToUserSummary(Dictionary<string, object> user)
    {
        // Returns null for records without a parseable Id, and ListUsers drops those.
        if (!user.TryGetValue("Id", out var idValue) || !Guid.TryParse(idValue?.ToString(), out var id))
        {
            return null;
        }

        var username = user.TryGetValue("Username", out var uValue) ? uValue?.ToString() ?? "" : "";
        var fullname = user.TryGetValue("Fullname", out var fValue) ? fValue?.ToString() ?? "" : "";
        var photo = user.TryGetValue("Photo", out var pValue) ? ToPhotoDataUrl(pValue) : null;

        return new UserSummary
        {
            Id = id,
            Username = username,
            DisplayName = string.IsNullOrWhiteSpace(fullname) ? username : fullname,
            Email = user.TryGetValue("Email", out var eValue) ? eValue?.ToString() ?? "" : "",
            Photo = string.IsNullOrWhiteSpace(photo) ? null : photo
        };
    }
}
