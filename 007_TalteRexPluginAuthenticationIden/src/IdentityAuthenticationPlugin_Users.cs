/*
 * Deletes and updates user accounts by sending database provider actions through the component
 * action runner and turning each outcome into an API result code. DeleteUser settles on one id and
 * refuses the root user. It then detaches the user from organizations and removes the user's rows
 * in the dependent collections, then the user row itself, and last the user's actor. UpdateUser
 * validates the incoming model and checks that no other user holds the username or email. It can
 * also check the email with the email provider, then writes the user row and reconciles
 * organization roles and the administrator flag. In both methods the framework's own exception
 * becomes its own result, and any other exception is logged and becomes a generic error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using TalteRex.Plugin.Authentication.Identity.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin
    {
        /// <summary>
        /// Deletes at most one user per call. A set Id wins over Ids: with Id empty and Ids [A, B],
        /// only A is deleted and B is left untouched.
        /// </summary>
        public async Task<APIResult> DeleteUser(object obj)
        {
            try
            {
                var user = ActionHelper.DeserializeSingleValue<DeleteUserModel>(obj);
                // A null model or a missing Id gives Guid.Empty, which ends in
                // USER_ID_CANNOT_BE_NULL_OR_EMPTY below unless Ids supplies a value.
                Guid id = user?.Id ?? Guid.Empty;
                if (id == Guid.Empty && user?.Ids?.Count > 0)
                {
                    // The multi-target form is `Ids`; only its first entry is deleted.
                    id = user.Ids[0];
                }
                HttpContext? context = _contextAccessor.HttpContext;
                if (id == Guid.Empty)
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).USER_ID_CANNOT_BE_NULL_OR_EMPTY
                        .GetAPIResult("Id");
                }
                // The root check comes before any delete, so a request for the root user leaves
                // every row of that user as it was.
                if (await IsRootUser(id))
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).CANNOT_DELETE_ROOT_USER
                        .GetAPIResult();
                }
                // Before the user rows go -- while it is still possible to resolve which
                // organizations the user was in.
                await RemoveUserFromAllOrganizationsAsync(id);
                // This filter matches the column named by UserRoleName against the user id. The
                // same list is reused for roles, profiles, tokens and the five collections further
                // down, so each of them must hold the user id under that column name.
                var param = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = UserRoleName,
                        CaseSensitive = false,
                        Condition = AttributeCondition.Equal,
                        Value = id,
                    }
                };

                // Rows are looked up first and deleted only if some exist. When the lookup fails,
                // for instance because no data was found, the step is skipped and the method goes
                // on.
                APIResult result = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES", param);
                if (result.Success)
                {
                    // The as-cast yields null when Data has another type; the null count then
                    // compares false, so no delete is sent.
                    if ((result.Data as List<Dictionary<string, object?>>)?.Count > 0)
                    {
                        TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                            Data = new DeleteRecordsByConditionsModel
                            {
                                Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES",
                                Parameters = param
                            }
                        };
                        result = await _componentContext.Actions.RunAction(request);
                        // Returning here leaves the profiles, tokens, other collections and the
                        // user row in place, while the organization memberships removed above are
                        // already gone.
                        if (!result.Success)
                        {
                            return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).FAILED_TO_DELETE_USER
                                .GetAPIResult(result.Message);
                        }
                    }
                }
                // Same lookup-then-delete pattern for profiles. Role rows deleted above are not
                // restored if this step fails.
                result = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES", param);
                if (result.Success)
                {
                    if ((result.Data as List<Dictionary<string, object?>>)?.Count > 0)
                    {
                        TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                            Data = new DeleteRecordsByConditionsModel
                            {
                                Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES",
                                Parameters = param
                            }
                        };
                        result = await _componentContext.Actions.RunAction(request);
                        if (!result.Success)
                        {
                            return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).FAILED_TO_DELETE_USER
                                .GetAPIResult(result.Message);
                        }
                    }
                }

                // The login session (tokens) goes with the user.
                TalteRexComponentActionRequest deleteByUserIdRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                    Data = new DeleteRecordsByConditionsModel
                    {
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                        Parameters = param
                    }
                };
                // This result is overwritten by the user delete below before anyone reads it, so a
                // failed token delete does not stop the user from being removed.
                result = await _componentContext.Actions.RunAction(deleteByUserIdRequest);

                // Identities, known devices and the 2FA state go with the user too. Not
                // atomic with the user delete below, the same way as roles, profiles and
                // tokens above. A failure here is only logged, as these are best effort.
                string[] ownUserCollections =
                {
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES",
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_KNOWN_DEVICES",
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA_RECOVERY_CODES",
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA",
                    "OBROVIK_PROVIDER_AUTHENTICATION_USER_PASSWORD_HISTORY"
                };
                // Each collection is tried in turn. A failure is only logged and the loop carries
                // on, so one failing collection does not keep the others or the user row from
                // being deleted.
                foreach (string userCollection in ownUserCollections)
                {
                    APIResult deleteResult = await _componentContext.Actions.RunAction(
                        new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                            Data = new DeleteRecordsByConditionsModel
                            {
                                Collection = userCollection,
                                Parameters = param
                            }
                        });
                    if (!deleteResult.Success)
                    {
                        _logger.LogWarning(
                            "[DeleteUser] Removing {Collection} rows of user {User}: {Code} {Message}",
                            userCollection, id, deleteResult.ErrorCode, deleteResult.Message);
                    }
                }

                // The user row is keyed by its own Id column rather than the user-reference column
                // used above, so a fresh filter is built.
                param = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "Id",
                        CaseSensitive = false,
                        Condition = AttributeCondition.Equal,
                        Value = id,
                    }
                };

                TalteRexComponentActionRequest deleteUserRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().DeleteRecordsByConditions,
                    Data = new DeleteRecordsByConditionsModel
                    {
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                        Parameters = param
                    }
                };
                // The user row goes last, after its dependent rows. Only on success is the actor
                // removed, and nothing that call returns is looked at before USER_DELETED is
                // reported.
                result = await _componentContext.Actions.RunAction(deleteUserRequest);
                if (result.Success)
                {
                    await RunUserActorActionAsync(
                        "OBROVIK_CORE_REMOVE_USER_ACTOR",
                        id);
                    return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get()).USER_DELETED
                        .GetAPIResult();
                }
                // Message and AdditionalErrorInformation are joined with no separator between
                // them.
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).FAILED_TO_DELETE_USER
                    .GetAPIResult(result.Message + result.AdditionalErrorInformation);
            }
            catch (TalteRexException ex)
            {
                // Framework exceptions carry their own result code, which is handed back
                // unchanged.
                return ex.GetAPIResult();
            }
            catch (Exception exc)
            {
                // The exception message doubles as the log template, and the same message goes
                // back inside the generic error.
                _logger.LogError(exc, exc.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(exc.Message);
            }
        }

        /// <summary>
        /// The checks run in a fixed order: user limit, null model, root user, username format,
        /// username length, email, then uniqueness. The first check that fails ends the call before
        /// anything is written.
        /// </summary>
        public async Task<APIResult> UpdateUser(object obj)
        {
            try
            {
                if (await IsUserLimitReached())
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).IDENTITY_MAX_USERS_REACHED
                        .GetAPIResult("Maximum users allowed by your plan have been reached.");
                }
                var user = ActionHelper.DeserializeSingleValue<UpdateUserModel>(obj);
                var userModel = user.User;
                HttpContext? context = _contextAccessor.HttpContext;
                if (userModel == null)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).CREDENTIALS_NOT_VALID
                        .GetAPIResult();
                }
                // A model without Id is checked as Guid.Empty here.
                if (await IsRootUser(userModel.Id ?? Guid.Empty))
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).CANNOT_UPDATE_ROOT_USER
                        .GetAPIResult();
                }
                if (!Validations.IsValidUsername(userModel.Username))
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USERNAME_INVALID
                        .GetAPIResult("Username");
                }
                // Usernames need at least four characters: "abc" is rejected and "abcd" passes
                // this check.
                if (userModel.Username == null || userModel.Username.Length < 4)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USERNAME_TOO_SHORT
                        .GetAPIResult("Username");
                }
                if (userModel.Email == null || userModel.Email.Length < 6 || !Validations.IsValidEmail(userModel.Email))
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).EMAIL_NOT_VALID
                        .GetAPIResult("Email");
                }
                // The match is case-insensitive, so "Alice" and "alice" count as the same
                // username.
                List<DatabaseQuerySearchItem> param = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "Username",
                        Value = userModel.Username,
                        Condition = AttributeCondition.Equal,
                        CaseSensitive = false,
                    }
                };

                APIResult result = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", param);
                // NO_DATA_FOUND means the username is free and the method goes on; any other
                // failure of the lookup is returned as it came.
                if (!result.Success && result.ErrorCode != DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).NO_DATA_FOUND.Code)
                {
                    return result;
                }
                List<Dictionary<string, object?>> data = result.Data as List<Dictionary<string, object?>>;
                if ((data?.Count ?? 0) > 0)
                {
                    // The conflict test runs only when the first matched row carries a non-empty
                    // Username.
                    if (data![0]?["Username"]?.ToString()?.Length > 0)
                    {
                        // Ids are compared as strings, and the name counts as taken only if no
                        // matched row is the user being updated. Renaming user X to a name only X
                        // holds passes. A null Id turns into an empty string, so any match at all
                        // is a conflict.
                        if (!data.Any(x => x["Id"].ToString() == userModel.Id.ToString()))
                        {
                            return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USERNAME_ALREADY_IN_USE
                                .GetAPIResult("Username");
                        }
                    }
                }
                // The same uniqueness rules as for the username, applied to the email.
                param = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "Email",
                        Value = userModel.Email,
                        Condition = AttributeCondition.Equal,
                        CaseSensitive = false,
                    }
                };

                result = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", param);
                if (!result.Success && result.ErrorCode != DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).NO_DATA_FOUND.Code)
                {
                    return result;
                }
                data = result.Data as List<Dictionary<string, object?>>;
                if ((data?.Count ?? 0) > 0)
                {
                    if (data![0]?["Email"]?.ToString()?.Length > 0)
                    {
                        if (!data.Any(x => x["Id"].ToString() == userModel.Id.ToString()))
                        {
                            return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).EMAIL_ALREADY_IN_USE
                                .GetAPIResult("Email");
                        }
                    }
                }

                // The provider check runs only when email verification is switched on in the
                // authentication config, which is read with false as its fallback.
                if (GetAuthBoolConfig("OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_VERIFICATION", false))
                {
                    TalteRexComponentActionRequest areEmailsActive = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Email().AreParametersValid,
                        Data = new AreParametersValidModel()
                        {
                            EmailRequest = new EmailRequest()
                            {
                                Receivers = new List<string>() { userModel.Email }
                            }
                        }
                    };
                    // The email provider validates a request addressed to the new email alone; a
                    // failure is reported as IDENTITY_NOT_APPROVED against Email.
                    result = await _componentContext.Actions.RunAction(areEmailsActive);
                    if (!result.Success)
                    {
                        return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).IDENTITY_NOT_APPROVED
                            .GetAPIResult("Email");
                    }
                }
                // Only these five fields are written. Other columns of the user row, and roles,
                // are not set by this update.
                Dictionary<string, object?> dict = new Dictionary<string, object?>()
                {
                    { "Username", userModel.Username },
                    { "Fullname", userModel.Fullname },
                    { "Email", userModel.Email },
                    { "Address", userModel.Address },
                    { "EmailVerified", userModel.EmailVerified }
                };

                // The row to update is picked by Id; with a null Id the condition value is null.
                List<DatabaseQuerySearchItem> conditions = new List<DatabaseQuerySearchItem>()
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "Id",
                        CaseSensitive = false,
                        Condition = AttributeCondition.Equal,
                        Value = userModel.Id
                    }
                };
                TalteRexComponentActionRequest runActionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                    Data = new UpdateRecordsByConditionsModel
                    {
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                        Parameters = conditions,
                        Data = dict
                    }
                };
                result = await _componentContext.Actions.RunAction(runActionRequest);
                if (result.Success)
                {
                    // Roles and the administrator flag are reconciled only when the caller
                    // acts within an organization. Roles are written only if they change;
                    // the instance administrator flag only if it changes and the caller is
                    // the root user.
                    Guid targetUserId = userModel.Id ?? Guid.Empty;
                    Guid? organizationId = CallerOrganizationId();
                    // Duplicates are dropped first: [R1, R1, R2] becomes [R1, R2].
                    List<Guid> requestedRoleIds = (userModel.RoleIds ?? new List<Guid>()).Distinct().ToList();
                    var systemAdministratorRole = await SystemAdministratorRoleAsync();
                    // When no administrator role is found, its id is Guid.Empty. The filter below
                    // then removes only empty ids, and the administrator block is skipped.
                    Guid systemAdministratorRoleId = systemAdministratorRole == null
                        ? Guid.Empty
                        : IdOf(systemAdministratorRole, "Id");
                    if (organizationId != null)
                    {
                        Guid orgId = organizationId.Value;
                        Guid callerId = CurrentUserId();

                        // The administrator flag is handled apart below; never a role in
                        // the organization.
                        List<Guid> wanted = requestedRoleIds.Where(id => id != systemAdministratorRoleId).ToList();
                        List<Guid> current = await RoleIdsInOrganizationAsync(targetUserId, orgId);
                        // The comparison ignores order, so wanted [A, B] against current [B, A]
                        // writes nothing and skips the permission check.
                        if (!wanted.ToHashSet().SetEquals(current))
                        {
                            // Only the symmetric difference is checked: wanted [A, B] against
                            // current [B, C] gives [A, C]. The caller therefore needs rights only
                            // over the levels of roles being added or removed.
                            IEnumerable<Guid> changed = wanted.Except(current).Concat(current.Except(wanted));
                            var authorized = await MayHandleRoleLevelsAsync(
                                callerId,
                                orgId,
                                await LevelsOfRolesAsync(orgId, changed));
                            if (!authorized)
                            {
                                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ORGANIZATION_PERMISSION_DENIED
                                    .GetAPIResult("RoleIds");
                            }
                            // The full wanted list is passed on, not just the changed ids.
                            APIResult rolesResult = await SetRolesInOrganizationAsync(targetUserId, orgId, wanted);
                            if (!rolesResult.Success)
                            {
                                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).FAILED_TO_ASSIGN_ROLES
                                    .GetAPIResult(rolesResult.Message);
                            }
                        }
                        if (systemAdministratorRoleId != Guid.Empty)
                        {
                            bool wantsAdministrator = requestedRoleIds.Contains(systemAdministratorRoleId);
                            List<Guid> administratorRoles = await InstanceRoleIdsAsync(targetUserId);
                            // The flag is written only when it differs from the current instance
                            // roles and the caller is root. A non-root caller asking for a change
                            // leaves the flag as it is and still gets USER_UPDATED.
                            if (wantsAdministrator != administratorRoles.Contains(systemAdministratorRoleId)
                                && await IsRootUser(callerId))
                            {
                                APIResult administratorResult = await SetSystemAdministrator(
                                    new SetSystemAdministratorModel
                                    {
                                        UserId = targetUserId,
                                        IsAdministrator = wantsAdministrator,
                                    });
                                if (!administratorResult.Success)
                                {
                                    // The administrator result is returned unchanged, while the
                                    // user row and organization roles written above stay in place.
                                    return administratorResult;
                                }
                            }
                        }
                    }
                    // Without a caller organization, roles and the administrator flag are left
                    // untouched and the call still reports success.
                    return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get()).USER_UPDATED
                        .GetAPIResult();
                }
                // A failed update returns FAILED_TO_UPDATE_USER without the provider's message.
                return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).FAILED_TO_UPDATE_USER
                    .GetAPIResult();
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception exc)
            {
                _logger.LogError(exc, exc.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(exc.Message);
            }
        }
    }
}
