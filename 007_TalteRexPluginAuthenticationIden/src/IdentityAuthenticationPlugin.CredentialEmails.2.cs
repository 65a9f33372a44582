/*
 * Runs two emailed-link flows: ForgotPassword for a password reset and ChangeEmail for moving an
 * account to a new address. Both load the user record and drop its Password entry, then store a
 * fresh random token id through InsertUserTokenRecord under a flow-specific token type. That id
 * goes into a JWT built from the user's role-based data. A named email template is then filled
 * with branding values and a link carrying the JWT, and sent through the email provider action.
 * InsertUserTokenRecord overwrites the token on a matching row for that user and type, or else
 * inserts a new row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System.Security.Claims;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.Abstractions.Providers.Branding;

namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
    {
        /// <summary>
        /// Matches a user by case-insensitive email and uses only the first record returned.
        /// </summary>
        public async Task<APIResult> ForgotPassword(string email)
        {
            try
            {
                Console.WriteLine("ForgotPassword called with email: " + email);
                // The current request's HttpContext supplies the origin for links, the actor for a
                // new token row and the context for the auth event.
                var _context = _contextAccessor.HttpContext;

                if (string.IsNullOrWhiteSpace(email)
                    || email.Length == 0
                    || !Validations.IsValidEmail(email))
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).EMAIL_NOT_VALID.GetAPIResult("Email");
                }

                var searchParams = new List<DatabaseQuerySearchItem>()
                {
                    new() {
                        Name = "Email",
                        Condition = AttributeCondition.EQUAL,
                        Value = email,
                        CaseSensitive = false
                    },
                };
                // A failed lookup is returned as is; a successful one with no rows ends in
                // USER_NOT_FOUND at the bottom.
                var getUserResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", searchParams);

                if (!getUserResult.Success)
                {
                    return getUserResult;
                }
                var userResults = getUserResult.Data as List<Dictionary<string, object?>>;

                if (userResults?.Count > 0)
                {
                    // A copy is taken so that removing Password leaves the lookup's list untouched
                    // and the stored hash is not passed to the JWT builder.
                    var userResult = new Dictionary<string, object?>(userResults[0]);
                    userResult.Remove("Password");

                    // This random id is both the Token stored for the user and the value placed in
                    // the JWT, which ties the emailed link to the stored row.
                    var uuid = Guid.NewGuid();

                    // A missing or null Id falls back to the text of Guid.Empty, so parsing
                    // succeeds and the token is keyed to the empty id.
                    var userId = Guid.Parse(userResult["Id"]?.ToString() ?? Guid.Empty.ToString());

                    // The current UTC time is passed as the expiry to both the token row and the
                    // JWT.
                    DateTime expiryDate = DateTime.UtcNow;
                    // Runs before the template lookup, so the token is stored and the event
                    // recorded even when the template then turns out to be missing.
                    var tokenRecordResult = await InsertUserTokenRecord(
                        userId,
                        uuid,
                        expiryDate,
                        TalteRexTokenTypesConstant.ResetPasswordToken,
                        _context
                    );
                    if (!tokenRecordResult.Success)
                    {
                        return tokenRecordResult;
                    }

                    var _jwt = JWT.GenerateForgotPasswordJWT(
                        await GetUserRoleBasedJWTData(userResult),
                        uuid,
                        expiryDate,
                        _componentContext
                    );

                    // The event is recorded as successful once the token exists, before any email
                    // is sent.
                    await RecordAuthEventAsync("PASSWORD_RESET_REQUESTED", true, userId, email, _context, null);

                    var resetPasswordTemplate = new Dictionary<string, object>();
                    // All templates are fetched without a filter and searched in memory for the
                    // exact name "Reset Password". With no match, the dictionary stays empty and
                    // the method returns a GENERIC error.
                    var emailTemplate = await GetRecordsActionResult("OBROVIK_PROVIDER_EMAIL_TEMPLATES");
                    if (emailTemplate.Success && (emailTemplate.Data as List<Dictionary<string, object>>)?.Count > 0)
                    {
                        var templates = emailTemplate.Data as List<Dictionary<string, object>>;
                        if (templates is not null && templates.Any(template => template["Name"].ToString() == "Reset Password"))
                        {
                            resetPasswordTemplate = templates.First(template => template["Name"].ToString() == "Reset Password");
                        }
                    }

                    EmailRequest emailRequest = new EmailRequest();
                    if (resetPasswordTemplate?.Count > 0)
                    {
                        string html = resetPasswordTemplate["Body"]?.ToString() ?? "";
                        string brandingName = "";
                        string brandingLogo = "";
                        // Links and the AppUrl placeholder are built from the allowed origin of
                        // the current request.
                        var host = AllowedOrigin(_context);

                        var brandSettingsResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                        {
                            Action = Actions.Get().Provider().Branding().GetBrandSettings
                        });
                        // Branding values apply only when the settings action returns a
                        // dictionary; any other result uses a fixed fallback name. A dictionary
                        // without the name key leaves the name empty rather than falling back.
                        if (brandSettingsResult?.Data is Dictionary<string, object?> brandingSettings)
                        {
                            if (brandingSettings.TryGetValue("OBROVIK_BRANDING_NAME", out var appNameValue))
                            {
                                brandingName = appNameValue?.ToString() ?? string.Empty;
                            }

                            if (brandingSettings.TryGetValue("OBROVIK_BRANDING_LOGO", out var appLogoValue))
                            {
                                var logoIdValue = appLogoValue?.ToString();
                                // The logo setting holds an id; only a value that parses as a Guid
                                // is passed to FetchLogo, otherwise the AppLogo placeholder
                                // becomes empty.
                                if (!string.IsNullOrWhiteSpace(logoIdValue) && Guid.TryParse(logoIdValue, out var logoId))
                                {
                                    brandingLogo = await FetchLogo(logoId);
                                }
                            }
                        }
                        else
                        {
                            brandingName = "Dorravel Workspace";
                        }

                        if (!string.IsNullOrWhiteSpace(html))
                        {
                            // Each placeholder is replaced wherever it occurs. Username takes
                            // Fullname when it is not null, else Username. For origin O and token
                            // T, ${Url} becomes O/auth/reset-password?token=T. An empty body skips
                            // substitution but is still sent.
                            html = html
                                .Replace("${Username}", userResult["Fullname"] is not null ? userResult["Fullname"]!.ToString() : userResult["Username"]!.ToString()!)
                                .Replace("${AppName}", brandingName)
                                .Replace("${AppUrl}", host)
                                .Replace("${PreHeader}", "")
                                .Replace("${AppLogo}", brandingLogo)
                                .Replace("${Url}", host + "/auth/reset-password?token=" + _jwt)
                                .Replace("${OperatingSystem}", Environment.OSVersion.ToString());
                        }

                        // The subject is used as stored in the template, without placeholder
                        // substitution.
                        emailRequest.Subject = resetPasswordTemplate["Subject"].ToString() ?? "";
                        emailRequest.Body = html;
                        emailRequest.Receivers ??= new List<string>();
                        emailRequest.Receivers.Add(email);
                    }
                    else
                    {
                        return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Reset Password template not found.");
                    }
                    // A successful send maps to RESET_PASSWORD_EMAIL_SEND; a failed send result is
                    // returned unchanged.
                    var emailResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                    {
                        Action = Actions.Get().Provider().Email().SendEmailAsync,
                        Data = new SendEmailAsyncModel()
                        {
                            EmailRequest = emailRequest,
                        }
                    });

                    if (emailResult.Success)
                    {
                        return AuthenticationSuccessCodeExtension.Authentication(SuccessCodes.Get()).RESET_PASSWORD_EMAIL_SEND.GetAPIResult();
                    }
                    else
                    {
                        return emailResult;
                    }
                }
                else
                {
                    // An address with no account gets USER_NOT_FOUND with an empty field name.
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult("");
                }
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Stores a token for one user and token type: sid becomes the Token and expiryDate its
        /// TokenExpireOn.
        /// </summary>
        public async Task<APIResult> InsertUserTokenRecord(Guid userId, Guid sid, DateTime expiryDate, string tokenType, HttpContext httpContext)
        {
            try
            {
                // User and TokenType together identify the row. The same list is reused as the
                // update condition, so the update targets the rows this search matches.
                List<DatabaseQuerySearchItem> searchParams = new()
                {
                    new(){
                      Name= "User",
                      CaseSensitive = false,
                      Condition= AttributeCondition.EQUAL,
                      Value = userId
                    },
                    new(){
                      Name= "TokenType",
                      CaseSensitive = false,
                      Condition= AttributeCondition.EQUAL,
                      Value = tokenType
                    }
                };

                APIResult collectionResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS", searchParams);

                // A successful lookup with non-null Data takes the update path; a failed lookup or
                // null Data falls through to inserting a new row.
                if (collectionResult != null && collectionResult.Success && collectionResult.Data != null)
                {
                    var recordData = new Dictionary<string, object?>{
                        { "Token", sid },
                        { "TokenExpireOn", expiryDate }
                    };
                    // Only Token and TokenExpireOn change while User and TokenType stay, so a
                    // newer request replaces the token that an earlier one stored.
                    return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                    {
                        Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                        Data = new UpdateRecordsByConditionsModel()
                        {
                            Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                            Parameters = searchParams,
                            Data = recordData,
                        }
                    });
                }
                else
                {
                    var recordData = new Dictionary<string, object?>
                    {
                        {"User", userId},
                        {"TokenType", tokenType},
                        { "Token", sid },
                        { "TokenExpireOn", expiryDate }
                    };

                    // The actor is the user read from the request's principal; when that yields
                    // Guid.Empty, the token's own user is recorded as the actor.
                    var actorId = (Guid)GetUserId(httpContext?.User ?? new ClaimsPrincipal()).Data!;
                    if (actorId == Guid.Empty) actorId = userId;

                    return await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS", recordData, actorId);
                }
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Sends a confirmation link for a new address to that address. The stored email is not
        /// changed here; the JWT carries the requested address.
        /// </summary>
        public async Task<APIResult> ChangeEmail(ChangeEmailModel request)
        {
            try
            {
                var _context = _contextAccessor.HttpContext;
                var email = request?.Email ?? "";

                if (string.IsNullOrWhiteSpace(email) || email.Length == 0 || !Validations.IsValidEmail(email))
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).EMAIL_NOT_VALID.GetAPIResult("Email");
                }

                // Step-up authentication: require password or TOTP code
                var currentUserId = (Guid)GetUserId(_context?.User ?? new ClaimsPrincipal()).Data!;
                // An empty id from the session is reported as SESSION_EXPIRED before any
                // credential is checked.
                if (currentUserId == Guid.Empty)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).SESSION_EXPIRED.GetAPIResult();
                }
                // Password or code is checked against the session user. A failure is recorded as a
                // STEP_UP_FAILED event, with "change_email" passed where ForgotPassword passes the
                // address.
                if (!await VerifyStepUpCredentialAsync(currentUserId, request?.Password, request?.Code))
                {
                    await RecordAuthEventAsync("STEP_UP_FAILED", false, currentUserId, "change_email", _context, null);
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).STEP_UP_VERIFICATION_FAILED.GetAPIResult();
                }

                // Load the user by the current session's id, not by e-mail.
                var currentUserSearch = new List<DatabaseQuerySearchItem>()
                {
                    new() { Name = "Id", Condition = AttributeCondition.EQUAL, Value = currentUserId, CaseSensitive = false },
                };
                // A failed lookup is returned as is; success with no rows gives USER_NOT_FOUND.
                var getUserResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", currentUserSearch);

                if (!getUserResult.Success)
                {
                    return getUserResult;
                }
                var userResults = getUserResult.Data as List<Dictionary<string, object?>>;

                if (userResults == null || userResults.Count == 0)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).USER_NOT_FOUND.GetAPIResult("");
                }

                var userResult = new Dictionary<string, object?>(userResults[0]);
                // Removing Password keeps the stored hash out of the data handed to the JWT
                // builder.
                userResult.Remove("Password");

                var dbRecordedEmail = userResult["Email"]?.ToString() ?? string.Empty;

                // No-op guard: the user is already on the target email (case-insensitive).
                if (string.Equals(dbRecordedEmail, email, StringComparison.OrdinalIgnoreCase))
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).EMAIL_ALREADY_IN_USE.GetAPIResult("Email");
                }

                // Target-email availability check (case-insensitive match).
                var existingWithNewEmail = new List<DatabaseQuerySearchItem>()
                {
                    new() { Name = "Email", Condition = AttributeCondition.EQUAL, Value = email, CaseSensitive = false },
                };
                var checkResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", existingWithNewEmail);
                // A NO_DATA_FOUND error means no account has the address, so it counts as
                // available; any other failure is returned.
                if (!checkResult.Success && checkResult.ErrorCode != DatabaseErrorCodesExtension.Database(ErrorCodes.Get()).NO_DATA_FOUND.Code)
                {
                    return checkResult;
                }
                // One or more accounts already using the address give
                // ALREADY_HAVE_AN_ACCOUNT_ON_THIS_EMAIL.
                if ((checkResult.Data as List<Dictionary<string, object?>>)?.Count >= 1)
                {
                    return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ALREADY_HAVE_AN_ACCOUNT_ON_THIS_EMAIL.GetAPIResult("Email");
                }

            var uuid = Guid.NewGuid();

            // A null or non-Guid Id throws here and ends in the generic catch.
            var userId = Guid.Parse(userResult["Id"].ToString() ?? string.Empty);

            DateTime expiryDate = DateTime.UtcNow;

            // Stores the token under the ChangeEmailToken type; the flow continues whatever this
            // call returns.
            await InsertUserTokenRecord(
                userId,
                uuid,
                expiryDate,
                TalteRexTokenTypesConstant.ChangeEmailToken,
                _context
            );

            string jwtData = await GetUserRoleBasedJWTData(userResult);
            // The requested address travels inside the JWT together with the token id, so the link
            // itself names the target email.
            var _jwt = JWT.GenerateChangeEmailJWT(
                jwtData,
                email,
                uuid,
                expiryDate,
                _componentContext
            );

            var resetEmailTemplate = new Dictionary<string, object>();
            // The template is matched by the exact name "Change Email"; a template whose Name is
            // null is skipped rather than throwing.
            var emailTemplate = await GetRecordsActionResult("OBROVIK_PROVIDER_EMAIL_TEMPLATES");
            if (emailTemplate.Success && (emailTemplate.Data as List<Dictionary<string, object>>)?.Count > 0)
            {
                var templates = emailTemplate.Data as List<Dictionary<string, object>>;
                if (templates is not null && templates.Any(template => template["Name"]?.ToString() == "Change Email"))
                {
                    resetEmailTemplate = templates.First(template => template["Name"]?.ToString() == "Change Email");
                }
            }

            // A missing template stops the flow with a GENERIC error, after the token has already
            // been stored.
            if ((resetEmailTemplate?.Count ?? 0) == 0)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Change Email template not found.");
            }

            EmailRequest emailRequest = new EmailRequest();
            string html = resetEmailTemplate["Body"]?.ToString() ?? "";
            string brandingName = "";
            string brandingLogo = "";
            var host = AllowedOrigin(_context);

            var brandSettingsResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Branding().GetBrandSettings
            });
            // The same branding rules apply as in the reset flow: a dictionary supplies the name
            // and logo, and anything else uses the fallback name.
            if (brandSettingsResult?.Data is Dictionary<string, object?> brandingSettings)
            {
                if (brandingSettings.TryGetValue("OBROVIK_BRANDING_NAME", out var appNameValue))
                {
                    brandingName = appNameValue?.ToString() ?? string.Empty;
                }

                if (brandingSettings.TryGetValue("OBROVIK_BRANDING_LOGO", out var appLogoValue))
                {
                    var logoIdValue = appLogoValue?.ToString();
                    if (!string.IsNullOrWhiteSpace(logoIdValue) && Guid.TryParse(logoIdValue, out var logoId))
                    {
                        brandingLogo = await FetchLogo(logoId);
                    }
                }
            }
            else
            {
                brandingName = "Dorravel Workspace";
            }

            if (!string.IsNullOrWhiteSpace(html))
            {
                // Fullname, else Username, else empty text. Here ${Url} points at
                // /auth/reset-email with the JWT as the token value.
                var fullName = userResult["Fullname"]?.ToString() ?? userResult["Username"]?.ToString() ?? string.Empty;
                html = html
                    .Replace("${Username}", fullName)
                    .Replace("${AppName}", brandingName)
                    .Replace("${AppLogo}", brandingLogo)
                    .Replace("${AppUrl}", host)
                    .Replace("${PreHeader}", "")
                    .Replace("${Url}", host + "/auth/reset-email?token=" + _jwt)
                    .Replace("${OperatingSystem}", Environment.OSVersion.ToString());
            }

            emailRequest.Subject = resetEmailTemplate["Subject"]?.ToString() ?? "";
            emailRequest.Body = html;
            emailRequest.Receivers ??= new List<string>();

            // Only send the verification email to the NEW address.
            emailRequest.Receivers.Add(email);

            var emailResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Email().SendEmailAsync,
                Data = new SendEmailAsyncModel()
                {
                    EmailRequest = emailRequest,
                }
            });

            // Sender address rejected as unverified — surfaces a friendly error.
            if (emailResult?.AdditionalErrorInformation != null &&
                emailResult.AdditionalErrorInformation.Contains("Email address is not verified."))
            {
                // The check matches this exact text in AdditionalErrorInformation, so a
                // differently worded provider message falls through to the handling below.
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).EMAIL_DOES_NOT_HAVE_A_VERIFIED_DOMAIN.GetAPIResult();
            }

            if (emailResult?.Success == true)
            {
                return AuthenticationSuccessCodeExtension.Authentication(SuccessCodes.Get()).CHANGE_EMAILS_EMAIL_SEND.GetAPIResult();
            }

            // A failed result is returned unchanged, and a null result becomes a GENERIC error.
            return emailResult ?? GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Failed to send change email.");
            }
            catch (TalteRexException frameworkEx)
            {
                // Framework exceptions are returned as their own result.
                return frameworkEx.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                // Any other exception is logged and surfaced as GENERIC with its message.
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
            }
        }
    }
}
