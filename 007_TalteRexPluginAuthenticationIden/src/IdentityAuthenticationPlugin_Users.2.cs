/*
 * Fetches, deletes and updates user records, each with the role links tied to it, and filters
 * users by free text. Each public method deserializes its payload with ActionHelper and refuses
 * the root user through IsRootUser. Reads and writes go through GetRecordsActionResult,
 * InsertRecordActionResult and database provider actions run by _componentContext.Actions. A
 * delete removes the rows keyed by User (role links, profiles, tokens) before the user row keyed
 * by Id. An update validates the fields, checks uniqueness, may check the email, writes the row,
 * then replaces the role links. Failures come back as APIResult codes: TalteRexException uses its
 * own result, and other exceptions are logged and mapped to GENERIC.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using TalteRex.Plugin.Authentication.Identity.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Claims;
using System.Threading.Tasks;

namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
    {
        /// <summary>
        /// Loads all users and keeps those where any field's text contains filterText, ignoring
        /// case. For example, "ann" matches "Joanne" and "ANNETTE". A blank filter keeps everyone,
        /// and no users or a failed read gives an empty list.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> FilterUsers(string? filterText)
        {
            APIResult usersResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS");
            List<Dictionary<string, object>>? users = usersResult.Data as List<Dictionary<string, object>>;
            List<Dictionary<string, object>> filteredUsers = new();

            if (users?.Count > 0)
            {
                filteredUsers = users.Where(item =>
                    string.IsNullOrWhiteSpace(filterText) ||
                    item.Values.Any(value => value != null && value.ToString()!.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0)
                ).ToList();
            }

            return filteredUsers;
        }

        // ## Get User

        public async Task<APIResult> GetUser(object obj)
        {
            try
            {
                // Unlike DeleteUser, there is no Guid.Empty check on the id here.
                GetUserByIdModel getUserModel = ActionHelper.DeserializeSingleValue<GetUserByIdModel>(obj);

                Guid userId = getUserModel.Id;

                // Disallow fetching root user by id
                if (await IsRootUser(userId))
                {
                    return IdentityAuthenticationPluginErrorCodeExtension
                        .IdentityAuthentication(ErrorCodes.Get())
                        .CANNOT_FETCH_ROOT_USER.GetAPIResult(errorMessage: "");
                }

                // Fetch users
                APIResult usersResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS");
                List<Dictionary<string, object>>? users = usersResult.Data as List<Dictionary<string, object>>;

                // Fetch user-role mappings and roles
                APIResult userRolesResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES");
                List<Dictionary<string, object>>? userRoles = userRolesResult.Data as List<Dictionary<string, object>>;

                // Builds an in-memory map from user id to role ids over every link row. A link
                // whose User or Role is not a Guid throws, and the whole call ends in GENERIC.
                Dictionary<Guid, List<Guid>> userRolesMapping = new Dictionary<Guid, List<Guid>>();
                foreach (Dictionary<string, object> userRole in userRoles ?? new List<Dictionary<string, object>>())
                {
                    Guid uId = Guid.Parse(userRole["User"].ToString()!);
                    Guid roleId = Guid.Parse(userRole["Role"].ToString()!);

                    if (!userRolesMapping.ContainsKey(uId))
                    {
                        userRolesMapping[uId] = new List<Guid>();
                    }

                    userRolesMapping[uId].Add(roleId);
                }

                // The users read is assumed to have returned a list, and only the first row with a
                // matching Id is projected. Address and Phone tolerate null values, but a missing
                // key or a null in the other fields throws, and EmailVerified must parse as a
                // bool.
                IdentityAuthenticationPluginUser? user = users!
                    .Where(user => Guid.Parse(user["Id"].ToString()!) == userId)
                    .Select(user => new IdentityAuthenticationPluginUser
                    {
                        Username = user["Username"].ToString()!,
                        Fullname = user["Fullname"].ToString()!,
                        Email = user["Email"].ToString()!,
                        Address = user["Address"]?.ToString()!,
                        EmailVerified = bool.Parse(user["EmailVerified"].ToString()!),
                        Phone = user["Phone"]?.ToString()!,
                        Id = userId,
                        RoleIds = userRolesMapping.ContainsKey(userId) ? userRolesMapping[userId] : new List<Guid>(),
                    }).FirstOrDefault();

                if (user == null)
                {
                    return IdentityAuthenticationPluginErrorCodeExtension
                        .IdentityAuthentication(ErrorCodes.Get())
                        .USER_NOT_FOUND.GetAPIResult(errorMessage: "");
                }

                return IdentityAuthenticationPluginSuccessCodeExtension
                    .IdentityAuthentication(SuccessCodes.Get())
                    .USERS_FETCHED.GetAPIResult(data: user);
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(errorMessage: ex.Message);
            }
        }

        // ## Delete User

        public async Task<APIResult> DeleteUser(object obj)
        {
            try
            {
                // The id comes from Id, falling back to the first element of Ids, and any later
                // elements are ignored. For example, an empty Id with Ids [A, B] deletes only A.
                DeleteUserModel deleteUserModel = ActionHelper.DeserializeSingleValue<DeleteUserModel>(obj);

                Guid id = deleteUserModel?.Id ?? Guid.Empty;
                if (id == Guid.Empty)
                {
                    if (deleteUserModel?.Ids?.Count > 0)
                    {
                        id = deleteUserModel.Ids[0];
                    }
                }

                HttpContext? httpContext = _contextAccessor.HttpContext;

                if (id == Guid.Empty)
                {
                    return IdentityAuthenticationPluginErrorCodeExtension
                        .IdentityAuthentication(ErrorCodes.Get())
                        .USER_ID_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult(errorMessage: "Id");
                }

                // This "User" condition serves the role-link, profile and token collections alike,
                // so it must be built before those three deletes.
                List<DatabaseQuerySearchItem> parameters = new List<DatabaseQuerySearchItem> {
                    new DatabaseQuerySearchItem {
                        Name = "User",
                        CaseSensitive = false,
                        Condition = AttributeCondition.Equals,
                        Value = id
                    }
                };

                // Disallow deleting root user
                if (await IsRootUser(id))
                {
                    return IdentityAuthenticationPluginErrorCodeExtension
                        .IdentityAuthentication(ErrorCodes.Get())
                        .CANNOT_DELETE_ROOT_USER.GetAPIResult(errorMessage: "");
                }

                APIResult result;

                // Remove from user roles
                result = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES", parameters: parameters);
                // Role links and profiles are deleted only after a read shows rows exist, so an
                // empty collection, or a failed read, skips the delete entirely.
                if (result.Success && (result.Data as List<Dictionary<string, object>>)?.Count > 0)
                {
                    TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                    {
                        Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).DeleteRecordsByConditions,
                        Data = new DeleteRecordsByConditionsModel
                        {
                            Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES",
                            Parameters = parameters
                        }
                    };

                    result = await _componentContext.Actions.RunAction(request);
                    // A failed link delete stops the process before the user row is touched. A
                    // failed profile delete stops it too, but any role links removed earlier stay
                    // removed.
                    if (!result.Success)
                    {
                        return IdentityAuthenticationPluginErrorCodeExtension
                            .IdentityAuthentication(ErrorCodes.Get())
                            .FAILED_TO_DELETE_USER.GetAPIResult(errorMessage: result.Message);
                    }
                }

                // Remove from profiles
                result = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES", parameters: parameters);
                if (result.Success && (result.Data as List<Dictionary<string, object>>)?.Count > 0)
                {
                    TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                    {
                        Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).DeleteRecordsByConditions,
                        Data = new DeleteRecordsByConditionsModel
                        {
                            Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES",
                            Parameters = parameters
                        }
                    };

                    result = await _componentContext.Actions.RunAction(request);
                    if (!result.Success)
                    {
                        return IdentityAuthenticationPluginErrorCodeExtension
                            .IdentityAuthentication(ErrorCodes.Get())
                            .FAILED_TO_DELETE_USER.GetAPIResult(errorMessage: result.Message);
                    }
                }

                // Remove from user tokens
                {
                    // Tokens are deleted unconditionally, and this result is overwritten by the
                    // user-row delete, so only the final delete decides the reported outcome.
                    TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                    {
                        Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).DeleteRecordsByConditions,
                        Data = new DeleteRecordsByConditionsModel
                        {
                            Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                            Parameters = parameters
                        }
                    };

                    result = await _componentContext.Actions.RunAction(request);
                }

                // Remove from users
                parameters = new List<DatabaseQuerySearchItem> {
                    new DatabaseQuerySearchItem {
                        Name = "Id",
                        CaseSensitive = false,
                        Condition = AttributeCondition.Equals,
                        Value = id
                    }
                };

                {
                    TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                    {
                        Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).DeleteRecordsByConditions,
                        Data = new DeleteRecordsByConditionsModel
                        {
                            Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                            Parameters = parameters
                        }
                    };

                    result = await _componentContext.Actions.RunAction(request);
                }

                if (result.Success)
                {
                    return IdentityAuthenticationPluginSuccessCodeExtension
                           .IdentityAuthentication(SuccessCodes.Get())
                           .USER_DELETED.GetAPIResult();
                }

                // On failure, the message combines the delete result's Message and
                // AdditionalErrorInformation.
                return IdentityAuthenticationPluginErrorCodeExtension
                            .IdentityAuthentication(ErrorCodes.Get())
                            .FAILED_TO_DELETE_USER.GetAPIResult(errorMessage: result.Message + result.AdditionalErrorInformation);
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(errorMessage: ex.Message);
            }
        }

        // ## Update User

        public async Task<APIResult> UpdateUser(object obj)
        {
            try
            {
                // The user-limit check runs before the payload is deserialized, so a reached limit
                // blocks every update regardless of its content.
                if (await IsUserLimitReached())
                {
                    return IdentityAuthenticationPluginErrorCodeExtension
                        .IdentityAuthentication(ErrorCodes.Get())
                        .IDENTITY_MAX_USERS_REACHED.GetAPIResult(errorMessage: "Maximum users allowed by your plan have been reached.");
                }

                UpdateUserModel updateUserModel = ActionHelper.DeserializeSingleValue<UpdateUserModel>(obj);

                IdentityAuthenticationPluginUser? user = updateUserModel.User;
                HttpContext? httpContext = _contextAccessor.HttpContext;

                // 1. Check User
                if (user == null)
                {
                    return AuthenticationErrorCodesExtension
                        .Authentication(ErrorCodes.Get())
                        .CREDENTIALS_NOT_VALID
                        .GetAPIResult(errorMessage: "");
                }

                // Disallow updating root user
                if (await IsRootUser(user.Id ?? Guid.Empty))
                {
                    return IdentityAuthenticationPluginErrorCodeExtension
                        .IdentityAuthentication(ErrorCodes.Get())
                        .CANNOT_UPDATE_ROOT_USER.GetAPIResult(errorMessage: "");
                }

                // 2. Check Username
                if (!Validations.IsValidUsername(user.Username))
                {
                    return AuthenticationErrorCodesExtension
                        .Authentication(ErrorCodes.Get())
                        .USERNAME_INVALID
                        .GetAPIResult(errorMessage: "Username");
                }
                // IsValidUsername runs first, so its verdict decides the first error. A
                // 3-character name that it accepts still fails here with USERNAME_TOO_SHORT.
                if (user.Username == null || user.Username.Length < 4)
                {
                    return AuthenticationErrorCodesExtension
                        .Authentication(ErrorCodes.Get())
                        .USERNAME_TOO_SHORT
                        .GetAPIResult(errorMessage: "Username");
                }

                // 3. Check Email
                if (user.Email == null || user.Email.Length < 6 || !Validations.IsValidEmail(user.Email))
                {
                    return AuthenticationErrorCodesExtension
                        .Authentication(ErrorCodes.Get())
                        .EMAIL_NOT_VALID
                        .GetAPIResult(errorMessage: "Email");
                }

                // 4. Check Username already exists
                List<DatabaseQuerySearchItem> parameters = new List<DatabaseQuerySearchItem> {
                    new DatabaseQuerySearchItem {
                        Name = "Username",
                        Value = user.Username,
                        Condition = AttributeCondition.Equals,
                        CaseSensitive = false
                    }
                };
                // The username search is case-insensitive. NO_DATA_FOUND counts as no clash, while
                // any other failure is returned unchanged.
                APIResult result = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", parameters: parameters);
                if (!result.Success && result.ErrorCode != DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).NO_DATA_FOUND.Code)
                {
                    return result;
                }

                List<Dictionary<string, object>>? users = result.Data as List<Dictionary<string, object>>;
                if (users?.Count > 0)
                {
                    // Check if username already exists for users other than current user
                    if (users[0]?["Username"]?.ToString()?.Length > 0
                        && !users.Any(x => x["Id"].ToString() == user.Id.ToString()))
                    {
                        return AuthenticationErrorCodesExtension
                            .Authentication(ErrorCodes.Get())
                            .USERNAME_ALREADY_IN_USE
                            .GetAPIResult(errorMessage: "Username");
                    }
                }

                // 5. Check Email already exists
                parameters = new List<DatabaseQuerySearchItem> {
                    new DatabaseQuerySearchItem {
                        Name = "Email",
                        Value = user.Email,
                        Condition = AttributeCondition.Equals,
                        CaseSensitive = false
                    }
                };
                // The email uniqueness check repeats the username logic, with the same treatment
                // of NO_DATA_FOUND and the same own-row exemption.
                result = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", parameters: parameters);
                if (!result.Success && result.ErrorCode != DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).NO_DATA_FOUND.Code)
                {
                    return result;
                }

                users = result.Data as List<Dictionary<string, object>>;
                if (users?.Count > 0)
                {
                    // Check email already exists for users other than current user
                    if (users[0]?["Email"]?.ToString()?.Length > 0
                        && !users.Any(x => x["Id"].ToString() == user.Id.ToString()))
                    {
                        return AuthenticationErrorCodesExtension
                            .Authentication(ErrorCodes.Get())
                            .EMAIL_ALREADY_IN_USE
                            .GetAPIResult(errorMessage: "Email");
                    }
                }

                // 6. Check Identity Server approval
                if (GetAuthBoolConfig("OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_VERIFICATION", false))
                {
                    TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                    {
                        Action = EmailProviderActionsExtension.Email(ProviderActionsExtension.Provider(Actions.Get())).AreParametersValid,
                        Data = new AreParametersValidModel
                        {
                            EmailRequest = new EmailRequest
                            {
                                Receivers = new List<string> { user.Email }
                            }
                        }
                    };

                    APIResult emailValidationResult = await _componentContext.Actions.RunAction(request);
                    if (!emailValidationResult.Success)
                    {
                        return AuthenticationErrorCodesExtension
                        .Authentication(ErrorCodes.Get())
                        .IDENTITY_NOT_APPROVED
                        .GetAPIResult(errorMessage: "Email");
                    }
                }

                // 7. Update user
                Dictionary<string, object?> record = new Dictionary<string, object?>
                {
                    { "Username", user.Username },
                    { "Fullname", user.Fullname },
                    { "Email", user.Email },
                    { "Address", user.Address },
                    { "EmailVerified", user.EmailVerified }
                };

                // Generate update request
                parameters = new List<DatabaseQuerySearchItem> {
                    new DatabaseQuerySearchItem {
                        Name = "Id",
                        CaseSensitive = false,
                        Condition = AttributeCondition.Equals,
                        Value = user.Id
                    }
                };

                // The update matches the row by Id, and only a successful update leads on to role
                // replacement.
                TalteRexComponentActionRequest updateUserRequest = new TalteRexComponentActionRequest
                {
                    Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).UpdateRecordsByConditions,
                    Data = new UpdateRecordsByConditionsModel
                    {
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                        Parameters = parameters,
                        Data = record
                    }
                };

                APIResult updateResult = await _componentContext.Actions.RunAction(updateUserRequest);

                if (updateResult.Success)
                {
                    // 8. Assign roles

                    // First remove existing roles
                    parameters = new List<DatabaseQuerySearchItem> {
                        new DatabaseQuerySearchItem {
                            Name = "User",
                            CaseSensitive = false,
                            Condition = AttributeCondition.Equals,
                            Value = user.Id
                        }
                    };

                    result = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES", parameters: parameters);
                    if (result.Success && (result.Data as List<Dictionary<string, object>>)?.Count > 0)
                    {
                        TalteRexComponentActionRequest request = new TalteRexComponentActionRequest
                        {
                            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).DeleteRecordsByConditions,
                            Data = new DeleteRecordsByConditionsModel
                            {
                                Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES",
                                Parameters = parameters
                            }
                        };

                        if (!(await _componentContext.Actions.RunAction(request)).Success)
                        {
                            return IdentityAuthenticationPluginErrorCodeExtension
                                .IdentityAuthentication(ErrorCodes.Get())
                                .FAILED_TO_ASSIGN_ROLES.GetAPIResult(errorMessage: result.Message);
                        }
                    }

                    // Insert new roles
                    if (user.RoleIds.Count > 0)
                    {
                        foreach (var roleId in user.RoleIds)
                        {
                            record = new Dictionary<string, object?>
                            {
                                { "User", user.Id },
                                { "Role", roleId }
                            };

                            // Links are inserted one at a time. The first failure stops the loop
                            // and reports FAILED_TO_ASSIGN_ROLES, leaving the links already
                            // inserted in place while the old links are already gone.
                            APIResult insertResult = await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES", record, Guid.Empty);

                            if (!insertResult.Success)
                            {
                                return IdentityAuthenticationPluginErrorCodeExtension
                                    .IdentityAuthentication(ErrorCodes.Get())
                                    .FAILED_TO_ASSIGN_ROLES.GetAPIResult(errorMessage: "");
                            }
                        }
                    }

                    return IdentityAuthenticationPluginSuccessCodeExtension
                               .IdentityAuthentication(SuccessCodes.Get())
                               .USER_UPDATED.GetAPIResult();
                }

                // When the row update fails, the existing role links are left untouched.
                return IdentityAuthenticationPluginErrorCodeExtension
                           .IdentityAuthentication(ErrorCodes.Get())
                           .FAILED_TO_UPDATE_USER.GetAPIResult(errorMessage: "");
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(errorMessage: ex.Message);
            }
        }
    }
}
