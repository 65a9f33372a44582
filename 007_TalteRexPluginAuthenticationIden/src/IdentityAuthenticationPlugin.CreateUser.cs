/*
 * Registers a new user account: it checks the plan's user limit, validates the submitted username,
 * password and email, confirms that both are unused, hashes the password through the hash provider
 * action and inserts the user row. It then ensures a core user actor and assigns roles. When the
 * caller has an organization, the roles go on a membership; otherwise each role gets its own
 * user-role row. Finally it inserts a profile with an empty theme and, when a hash was obtained, a
 * local identity. Each step returns an error result as soon as it fails, and rows written by
 * earlier steps stay in place.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net.Mail;
using System.Security.Claims;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.Abstractions.Providers.Hash;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using TalteRex.Plugin.Authentication.Identity.Models;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using System.Text.Json;
using Newtonsoft.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;


namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
    {
        /// <summary>
        /// Takes an untyped payload so it can be deserialized into CreateUserModel; every outcome,
        /// including exceptions, comes back as an APIResult rather than being thrown.
        /// </summary>
        public async Task<APIResult> CreateUser(object obj)
        {
            try
            {
                // The plan limit is checked before the payload is read, so an over-limit request
                // fails with IDENTITY_MAX_USERS_REACHED whatever it contains.
                if (await IsUserLimitReached())
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).IDENTITY_MAX_USERS_REACHED.GetAPIResult("Maximum users allowed by your plan have been reached.");
                }



                // A null or undeserializable payload leaves createUserModel null, and the null
                // user check below turns that into CREDENTIALS_NOT_VALID.
                var createUserModel = ActionHelper.DeserializeSingleValue<CreateUserModel>(obj);

                var user = createUserModel?.User;
                // Stays null and is passed as the actor id for the user row and for direct role
                // rows; the profile insert later passes the new user's own id instead.
                Guid? createdUserId = null;

                if (user == null)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).CREDENTIALS_NOT_VALID.GetAPIResult();
                }

                if (!Validations.IsValidUsername(user.Username))
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USERNAME_INVALID.GetAPIResult("Username");
                }

                // A username that passes the format check but has fewer than four characters, such
                // as "abc" (length 3), gets the more specific USERNAME_TOO_SHORT code.
                if (user.Username == null || user.Username.Length < 4)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USERNAME_TOO_SHORT.GetAPIResult("Username");
                }

                // The explicit length test gives short passwords PASSWORD_TOO_SHORT. Without it,
                // the regex below would also reject them, but with PASSWORD_TOO_WEAK.
                if (user.Password == null || user.Password.Length == 0 || user.Password.Length < 8)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).PASSWORD_TOO_SHORT.GetAPIResult("Password");
                }

                // The lookaheads require at least one lowercase letter, one uppercase letter, one
                // digit and one non-word character or underscore, over at least eight characters.
                // "Passw0rd!" passes, while "password1!" fails for lacking an uppercase letter.
                // Letters outside A-Z and a-z count as word characters, so a password containing
                // one does not match.
                var pattern = @"^(?=.*[a-z])(?=.*[A-Z])(?=.*\d)(?=.*[\W_])[A-Za-z\d\W_]{8,}$";
                if (!Regex.IsMatch(user.Password, pattern))
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).PASSWORD_TOO_WEAK.GetAPIResult("Password");
                }


                if (user.Email == null || user.Email.Length < 6 || !Validations.IsValidEmail(user.Email))
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).EMAIL_NOT_VALID.GetAPIResult("Email");
                }

                // Uniqueness checks run only after all format checks pass. Any unsuccessful
                // availability result is reported as USERNAME_ALREADY_IN_USE, whatever its cause.
                var usernameAvailableResult = await this.IsUsernameAvailable(user.Username);
                if (!usernameAvailableResult.Success)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USERNAME_ALREADY_IN_USE.GetAPIResult("Username");
                }

                var emailAvailableResult = await this.IsEmailAvailable(user.Email);
                if (!emailAvailableResult.Success)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).EMAIL_ALREADY_IN_USE.GetAPIResult("Email");
                }

                // Verification is off unless this configuration flag is set. When it is on, the
                // email provider's AreParametersValid action must accept the address as a
                // receiver, or the request fails with IDENTITY_NOT_APPROVED before anything is
                // written.
                if (this.GetAuthBoolConfig("OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_VERIFICATION", false))
                {

                    var emailAreParametersValidRequest = new TalteRexComponentActionRequest()
                    {
                        Action = EmailProviderActionsExtension.Email(ProviderActionsExtension.Provider(Actions.Get())).AreParametersValid,
                        Data = new AreParametersValidModel()
                        {
                            EmailRequest = new EmailRequest()
                            {
                                Receivers = new List<string> { user.Email }
                            }
                        }
                    };

                    var userFound = await this._componentContext.Actions.RunAction(emailAreParametersValidRequest);

                    if (!userFound.Success)
                    {
                        return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).IDENTITY_NOT_APPROVED.GetAPIResult("Email");
                    }
                }

                // The plaintext password goes only to the hash provider action; the text that
                // action returns in Data is what gets stored.
                var hashRequest = new TalteRexComponentActionRequest()
                {
                    Action = HashProviderActionsExtension.Hash(ProviderActionsExtension.Provider(Actions.Get())).Hash,
                    Data = new HashRequestModel()
                    {
                        Text = user.Password
                    }
                };

                var salt = "";
                var result = await _componentContext.Actions.RunAction(hashRequest);
                if (result.Success)
                {
                    // A successful hash with null Data leaves salt empty; the user is still
                    // created, but the local identity step at the end is skipped.
                    salt = (result?.Data?.ToString()) ?? String.Empty;
                }
                else
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).FAILED_TO_CREATE_USER.GetAPIResult(result.Message);
                }

                // The Password column receives the hash output held in salt. Fullname, Address and
                // EmailVerified are copied from the request without checks.
                var userData = new Dictionary<string, object>{
                    {  "Username", user.Username},
                    {  "Fullname", user.Fullname},
                    {  "Email", user.Email},
                    {  "Password", salt},
                    {  "Address", user.Address},
                    {  "EmailVerified", user.EmailVerified}
                 };



                result = await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", userData, createdUserId);

                if (!result.Success)
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).FAILED_TO_CREATE_USER.GetAPIResult(result.Message);
                }

                // The new user's id is read from the insert result's Data; a value that is not a
                // Guid throws here and ends in the generic catch after the user row exists.
                var userId = Guid.Parse(result.Data.ToString());

                // The user actor is ensured before role assignment, and its result is not checked,
                // so creation continues whatever it returns.
                await RunUserActorActionAsync("OBROVIK_CORE_ENSURE_USER_ACTOR", userId);

                // The caller's organization decides which of the two role-assignment paths runs.
                var callerOrganizationId = CallerOrganizationId();

                if (callerOrganizationId.HasValue)
                {
                    var organizationId = callerOrganizationId.Value;

                    var systemAdministratorRole = await SystemAdministratorRoleAsync();
                    // When no system administrator role exists, the id becomes Guid.Empty, which
                    // turns off the administrator handling below.
                    var systemAdministratorRoleId = systemAdministratorRole != null ? IdOf(systemAdministratorRole, "Id") : Guid.Empty;

                    // Duplicates are removed first. With S as the administrator role, RoleIds [A,
                    // A, S] becomes [A, S]; S then requires a root caller and is taken out of the
                    // membership list, leaving [A].
                    var requestedRoleIds = (user.RoleIds ?? new List<Guid>()).Distinct().ToList();
                    var assignsSystemAdministrator = systemAdministratorRoleId != Guid.Empty && requestedRoleIds.Contains(systemAdministratorRoleId);

                    if (assignsSystemAdministrator && !await IsRootUser(CurrentUserId()))
                    {
                        return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ORGANIZATION_PERMISSION_DENIED.GetAPIResult("RoleIds");
                    }

                    var membershipRoleIds = requestedRoleIds.Where(roleId => roleId != systemAdministratorRoleId).ToList();

                    // The caller must be allowed to grant the levels of every remaining role in
                    // this organization; otherwise nothing is assigned and
                    // ORGANIZATION_PERMISSION_DENIED is returned.
                    if (!await MayHandleRoleLevelsAsync(CurrentUserId(), organizationId, await LevelsOfRolesAsync(organizationId, membershipRoleIds)))
                    {
                        return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ORGANIZATION_PERMISSION_DENIED.GetAPIResult("RoleIds");
                    }

                    // All remaining roles go on a single membership with the "Member" type. The
                    // administrator flag is applied afterwards through SetSystemAdministrator, and
                    // a failure from that call is returned unchanged.
                    result = await InsertMembershipAsync(organizationId, userId, "Member", membershipRoleIds);

                    if (!result.Success)
                    {
                        return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).FAILED_TO_ASSIGN_ROLES.GetAPIResult(result.Message);
                    }

                    if (assignsSystemAdministrator)
                    {
                        var administratorResult = await SetSystemAdministrator(new SetSystemAdministratorModel()
                        {
                            UserId = userId,
                            IsAdministrator = true
                        });

                        if (!administratorResult.Success)
                        {
                            return administratorResult;
                        }
                    }
                }
                else
                {
                    // Without an organization, each requested role becomes its own user-role row.
                    // Ids are not deduplicated on this path, and the first failed insert stops the
                    // loop.
                    foreach (var roleId in user.RoleIds ?? new List<Guid>())
                    {
                        var userRoleData = new Dictionary<string, object>{
                            { UserRoleName, userId},
                            { "Role", roleId}
                        };

                        result = await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES", userRoleData, createdUserId);

                        if (!result.Success)
                        {
                            return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).FAILED_TO_ASSIGN_ROLES.GetAPIResult(result.Message);
                        }
                    }
                }

                // Serializing the empty dictionary yields "{}", so every new profile starts with
                // an empty JSON theme.
                var themeData = JsonConvert.SerializeObject(new Dictionary<string, object>{

                });

                var userProfileData = new Dictionary<string, object>{
                    { UserRoleName, userId},
                    {  "ThemeData", themeData}
                 };

                // Unlike the earlier inserts, the profile is written with the new user's id as the
                // actor.
                result = await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES", userProfileData, userId);

                if (!result.Success)
                {
                    return IdentityAuthenticationPluginErrorCodeExtension.IdentityAuthentication(ErrorCodes.Get()).FAILED_TO_CREATE_USER.GetAPIResult(result.Message);
                }



                // Only users whose hash call produced text get a local identity.
                if (!string.IsNullOrEmpty(salt))
                {
                    await this.EnsureLocalIdentityAsync(userId);
                }

                return IdentityAuthenticationPluginSuccessCodeExtension.IdentityAuthentication(SuccessCodes.Get()).USER_CREATED.GetAPIResult();

            }
            catch (TalteRexException ex)
            {
                // Framework exceptions carry their own error code and are returned as their own
                // result.
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message, Array.Empty<object>());
                // Any other exception is logged and surfaced as GENERIC with the exception
                // message.
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }
    }
}
