/*
 * Lists users for an administrator and lets an administrator reset any user's password, with a
 * no-op install step. GetUsers has two paths. With filter text, it takes the FilterUsers matches
 * and hands them to the database provider's ApplySettings action for paging. Without filter text,
 * it reads the users table already paged. Both paths drop root users and attach role ids from one
 * GetUserRolesMapping lookup. UpdatePassword checks its input and that the user exists, then
 * hashes the password and writes only that column.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Security.Claims;
using TalteRex.Abstractions.Constants;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Models;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Core;
using TalteRex.Plugin.Authentication.Identity.Constants;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using TalteRex.Plugin.Authentication.Identity.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TalteRex.Plugin.Authentication.Identity;

using Abstractions.Providers.Authentication;

/// <summary>
/// Identity Authentication Plugin.
/// </summary>
public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
    /// <summary>
    /// Install the component.
    /// </summary>
    /// <returns>APIResult containing TalteRexComponentAnswerCode.COMPONENT_INSTALLED.</returns>
    public async Task<APIResult> InstallComponent()
    {
        // Nothing is installed. The try only turns an exception raised while building the success
        // code into a GENERIC result.
        try
        {
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    /// <summary>
    /// Retrieves users from the preferred authentication plugin.
    /// </summary>
    /// <param name="obj">A serialized object containing the input.</param>
    /// <returns>APIResult containing IdentityAuthenticationPluginAnswerCode.USERS_FETCHED.</returns>
    public async Task<APIResult> GetUsers(object? obj)
    {
        try
        {
            // A null or empty input gives null data, so FilterText is null and both paging values
            // fall back to -1.
            var data = ActionHelper.DeserializeSingleValue<GetUsersModel>(obj);
            string? filterText = data?.FilterText;
            // A missing PageSize or Page becomes -1 and is passed unchanged inside SelectSettings.
            int pageSize = data?.PageSize ?? -1;
            int page = data?.Page ?? -1;
            var _ = _contextAccessor.HttpContext;

            // Both branches share this paging object, but they apply it at different stages.
            var selectLimited = new SelectSettings { PageSize = pageSize, Page = page };

            if (!string.IsNullOrWhiteSpace(filterText))
            {
                var users = await FilterUsers(filterText);

                // A null or empty match list gives USER_NOT_FOUND. Matches that turn out to be
                // only root users still succeed, with an empty list.
                if (users?.Count > 0)
                {
                    // The role map is fetched once per call, and each user's roles are then looked
                    // up in it by id.
                    var rolesMap = await GetUserRolesMapping();
                    var filterUsers = new List<Dictionary<string, object?>>();
                    foreach (var user in users)
                    {
                        // Guid.Parse throws on a malformed Id, and the generic catch turns that
                        // into a GENERIC result for the whole call.
                        var uid = Guid.Parse(user["Id"].ToString()!);
                        // Root users are left out of the listing.
                        if (await IsRootUser(uid)) continue;

                        var item = new Dictionary<string, object?>
                        {
                            { "Username", user["Username"].ToString() },
                            { "Fullname", user["Fullname"].ToString() },
                            { "Email", user["Email"].ToString() },
                        };

                        item.Add("Address", user["Address"]?.ToString());
                        // bool.Parse accepts only "True" or "False", in any case. Any other stored
                        // text throws and fails the call.
                        item.Add("EmailVerified", bool.Parse(user["EmailVerified"].ToString()!));
                        item.Add("Phone", user["Phone"]?.ToString());
                        item.Add("Id", uid);
                        // A missing Photo key, a null value or text that is not a GUID all give
                        // null. For example, "abc" gives null.
                        item.Add("Photo", Guid.TryParse(user.TryGetValue("Photo", out var photo) ? photo?.ToString() : null, out var photoId) ? photoId : (Guid?)null);
                        // A user with no entry in the role map gets an empty list, never null.
                        item.Add("RoleIds", rolesMap.ContainsKey(uid) ? rolesMap[uid] : new List<Guid>());
                        filterUsers.Add(item);
                    }

                    var answer = SuccessCodes.Get().IdentityAuthentication().USERS_FETCHED.GetAPIResult(filterUsers);
                    // In the filtered path, paging happens after filtering: the provider's
                    // ApplySettings action receives the full answer and the paging settings, and
                    // its result is returned as is.
                    var actionRequest = new TalteRexComponentActionRequest()
                    {
                        Action = Actions.Get().Provider().Database().ApplySettings,
                        Data = new ApplySettingsModel()
                        {
                            Result = answer,
                            SelectSettings = selectLimited
                        }
                    };

                    return await _componentContext.Actions.RunAction(actionRequest);
                }
                else
                {
                    return ErrorCodes.Get().IdentityAuthentication().USER_NOT_FOUND.GetAPIResult();
                }
            }

            // In the unfiltered path, paging happens in the records query, and its Meta is copied
            // into the response below.
            var apiResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", null, selectLimited);
            var usersList = apiResult.Data as List<Dictionary<string, object?>>;
            var rolesMapEnd = await GetUserRolesMapping();
            var filteredUsers = new List<IdentityAuthenticationPluginUser>();
            // The loop expects Data to be a list of rows. Any other Data makes the loop throw, and
            // the generic catch answers.
            foreach (var user in usersList!)
            {
                var uid = Guid.Parse(user["Id"].ToString()!);
                if (await IsRootUser(uid)) continue;

                // This path builds typed user objects, while the filtered path builds dictionaries
                // with the same fields.
                var item = new IdentityAuthenticationPluginUser()
                {
                    Username = user["Username"].ToString()!,
                    Fullname = user["Fullname"].ToString()!,
                    Email = user["Email"].ToString()!
                };

                item.Address = user["Address"]?.ToString();
                item.EmailVerified = bool.Parse(user["EmailVerified"].ToString()!);
                item.Phone = user["Phone"]?.ToString();
                item.Id = uid;
                item.Photo = Guid.TryParse(user.TryGetValue("Photo", out var photo2) ? photo2?.ToString() : null, out var photoId2) ? photoId2 : (Guid?)null;
                item.RoleIds = rolesMapEnd.ContainsKey(uid) ? rolesMapEnd[uid] : new List<Guid>();
                filteredUsers.Add(item);
            }

            return SuccessCodes.Get().IdentityAuthentication().USERS_FETCHED.GetAPIResult(filteredUsers, apiResult.Meta);
        }
        catch (TalteRexException e)
        {
            // Plugin exceptions carry their own result and are returned without logging.
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            _logger.LogError(e, e.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    private async Task<bool> IsRootUser(Guid currentUserId)
    {
        // A failing root check is logged and counts as non-root, so that user stays in the
        // listing.
        try { return _componentContext.Environment.IsRoot(currentUserId); }
        catch (Exception e) { _logger.LogError(e, e.Message); return false; }
    }

    /// <summary>
    /// Update password for any user (admin operation).
    /// </summary>
    /// <param name="userId">The GUID of the user to update.</param>
    /// <param name="plainPassword">The new plain text password.</param>
    /// <returns>APIResult containing IdentityAuthenticationPluginAnswerCode.PASSWORD_UPDATED or an error.</returns>
    public async Task<APIResult> UpdatePassword(object? userId, string? plainPassword)
    {
        try
        {
            // Any object whose text form parses as a GUID is accepted, such as a Guid or its
            // string.
            if (userId == null || !Guid.TryParse(userId.ToString(), out Guid parsedUserId))
            {
                return ErrorCodes.Get().Generic().THIS_FIELD_MUST_CONTAIN_GUID.GetAPIResult(nameof(userId));
            }

            // IsNullOrEmpty lets a password made only of whitespace through.
            if (string.IsNullOrEmpty(plainPassword))
            {
                return ErrorCodes.Get().Generic().EMPTY_METHOD_PARAMETER.GetAPIResult(nameof(plainPassword));
            }

            string targetTable = GlobalTables.Authentication.USERS.Name;
            string passwordColumn = "Password";

            if (string.IsNullOrWhiteSpace(targetTable) || string.IsNullOrWhiteSpace(passwordColumn))
            {
                _logger.LogError("Internal Plugin Error: UsersTable or PasswordColumn is not defined in UpdatePassword.");
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Internal plugin configuration error: User table details not specified for password update.");
            }

            // The existence check reads only the Id column. A missing user returns USER_NOT_FOUND
            // before any hashing work.
            APIResult userCheckResult = await _componentContext.Database.GetRecordByColumn(
                targetTable,
                "Id",
                parsedUserId,
                new List<string> { "Id" }
            );

            if (!(userCheckResult.Data is List<Dictionary<string, object?>> usersData && usersData.Count > 0))
            {
                return ErrorCodes.Get().IdentityAuthentication().USER_NOT_FOUND.GetAPIResult($"User ID: {parsedUserId}");
            }

            string hashedPassword = await HashTextAsync(plainPassword);
            // An empty string from HashTextAsync marks a hashing failure, and nothing is written.
            if (hashedPassword == "")
            {
                return ErrorCodes.Get().IdentityAuthentication().FAILED_TO_CHANGE_PASSWORD.GetAPIResult("The password could not be hashed.");
            }

            // Only the password column is updated, and it holds the hash rather than the plain
            // text.
            Dictionary<string, object?> updateData = new()
            {
                { passwordColumn, hashedPassword}
            };

            APIResult updateResult = await _componentContext.Database.UpdateRecordByColumn(
                targetTable,
                "Id",
                parsedUserId,
                updateData
            );

            if (updateResult.IsSuccessful)
            {
                return SuccessCodes.Get().IdentityAuthentication().PASSWORD_UPDATED.GetAPIResult();
            }
            else
            {
                _logger.LogWarning("Failed to update password for UserID {UserId} in Table {TableName}. DB API Result: {ApiCode}, Message: {ApiMessage}. Original plugin operation: UpdatePassword.",
                    parsedUserId, targetTable, updateResult.Code?.Name, updateResult.Message);

                // A failed update with no code is returned as the database gave it. Otherwise its
                // message and code are joined with " | " inside a GENERIC result.
                if (updateResult.Code == null)
                {
                    return updateResult;
                }
                else
                {
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(updateResult.Message + " | " + updateResult.Code!.ToString());
                }
            }
        }
        catch (TalteRexException iapEx)
        {
            // The raw userId argument is logged, so an unparsed value shows exactly as the caller
            // sent it.
            _logger.LogError(iapEx, "IdentityAuthenticationPluginException in UpdatePassword for UserID {UserId}: {Message}", userId, iapEx.Message);
            return iapEx.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unhandled Exception in UpdatePassword for UserID {UserId}: {Message}", userId, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }
}
