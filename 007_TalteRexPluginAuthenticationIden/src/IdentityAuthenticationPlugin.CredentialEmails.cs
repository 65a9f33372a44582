/*
 * Emails a signed link for a password reset or an email change. Each flow checks the input and
 * finds the account. It then calls InsertUserTokenRecord to store a fresh token id for that user
 * and token type, and builds a JWT that carries the same id. Next it picks a template by exact
 * name, fills its placeholders with branding data and an origin from AllowedOrigin, and sends the
 * message through the email provider action. InsertUserTokenRecord updates the user's existing row
 * for a token type or inserts a new one, so a user keeps one token row per type. Exceptions are
 * caught and returned as results, never thrown.
 */
using System.Security.Claims;
using TalteRex.Abstractions.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.Abstractions.Providers.Authentication;
using System.Net.Mail;
using TalteRex.Abstractions.Providers.Branding;

namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
    {
        /// <summary>
        /// The base of an emailed link: the request's Origin when the host lists it in
        /// OBROVIK_CORS_ALLOWED_ORIGINS, else the first listed origin, so a caller-chosen Origin
        /// never receives a token meant for another user.
        /// </summary>
        private static string AllowedOrigin(HttpContext? httpContext)
        {
            // Entries are trimmed and blanks are dropped, so "a, ,b" yields ["a", "b"]. An unset
            // variable yields no entries.
            var allowed = (Environment.GetEnvironmentVariable("OBROVIK_CORS_ALLOWED_ORIGINS") ?? "")
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // A null context gives null, and a missing header gives an empty string. Neither can
            // match, because empty entries were removed.
            var origin = httpContext?.Request?.Headers["Origin"].ToString();
            // With entries [a, b], an Origin of "B" returns "b", the listed spelling. An Origin of
            // "c" returns "a". With no entries the result is "", which makes the emailed link
            // relative.
            return allowed.FirstOrDefault(a => string.Equals(a, origin, StringComparison.OrdinalIgnoreCase)) ?? allowed.FirstOrDefault() ?? "";
        }

        /// <summary>
        /// Finds the account by email, stores a reset token row, signs a reset JWT and mails a link
        /// to the reset page. An unknown email gets USER_NOT_FOUND.
        /// </summary>
        public async Task<APIResult> ForgotPassword(string email)
        {
            try
            {
                Console.WriteLine("ForgotPassword called with email: " + email);
                var context = _contextAccessor.HttpContext;
                // A blank or malformed address returns EMAIL_NOT_VALID before any database read.
                if (string.IsNullOrWhiteSpace(email) || email.Length == 0 || !Validations.IsValidEmail(email))
                {
                    return ErrorCodes.Get().Authentication().EMAIL_NOT_VALID.GetAPIResult("Email");
                }

                // The match ignores case, so a mixed-case address still finds an account stored in
                // lower case.
                List<DatabaseQuerySearchItem> loginUserParameters =
                [
                    new DatabaseQuerySearchItem()
                        {
                            Name = "Email",
                            Condition = AttributeCondition.Equal,
                            Value = email, CaseSensitive = false
                        }
                ];



                APIResult userResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", loginUserParameters);
                if (!userResult.Success)
                {
                    return userResult;
                }

                // Data that is not a list of rows becomes null. It then counts as zero rows and
                // ends in USER_NOT_FOUND.
                List<Dictionary<string, dynamic?>>? userResultData = userResult.Data as List<Dictionary<string, dynamic?>>;
                if ((userResultData?.Count ?? 0) > 0)
                {
                    // When several accounts share the address, only the first row returned is
                    // used.
                    Dictionary<string, dynamic?> userResultDataItem = userResultData![0];
                    // Removing Password from a copy leaves the row inside userResult unchanged and
                    // keeps the hash out of the JWT data.
                    Dictionary<string, dynamic?> userResultDataForToken = new(userResultDataItem);
                    userResultDataForToken.Remove("Password");
                    // This one id is written to the token row and embedded in the JWT, so both
                    // carry the same value.
                    Guid uuid = Guid.NewGuid();

                    // A missing or null Id becomes Guid.Empty. A non-Guid value throws, and the
                    // generic catch turns that into GENERIC.
                    Guid userId = Guid.Parse(userResultDataForToken["Id"]?.ToString() ?? Guid.Empty.ToString());
                    // The same timestamp is stored in the token row and passed to the JWT
                    // generator.
                    DateTime expiryDate = DateTime.UtcNow;
                    // The token row is written before the JWT and the email. If storing fails, its
                    // result is returned and nothing is sent.
                    APIResult tokenRecordResult = await InsertUserTokenRecord(userId, uuid, expiryDate, TalteRexTokenTypesConstant.ResetPasswordToken, context!);
                    if (!tokenRecordResult.Success)
                    {
                        return tokenRecordResult;
                    }

                    Dictionary<string, dynamic?> jwtData = await GetUserRoleBasedJWTData(userResultDataForToken);
                    string jwt = JWT.GenerateForgotPasswordJWT(
                        jwtData,
                        uuid,
                        expiryDate,
                        _componentContext
                    );



                    // The event is recorded before the template lookup, so it is logged even when
                    // the template is missing or sending fails.
                    await RecordAuthEventAsync("PASSWORD_RESET_REQUESTED", true, userId, email, context!);

                    // Stays empty unless a template named exactly "Reset Password" exists. The
                    // comparison is ordinal and case-sensitive.
                    Dictionary<string, dynamic?> resetPasswordTemplate = [];

                    APIResult resetPasswordTemplateResult = await GetEmailTemplatesResult();
                    if (resetPasswordTemplateResult.Success)
                    {
                        if ((resetPasswordTemplateResult.Data as List<Dictionary<string, dynamic?>>)?.Count > 0)
                        {
                            List<Dictionary<string, dynamic?>>? resetPasswordTemplates = resetPasswordTemplateResult.Data as List<Dictionary<string, dynamic?>>;
                            // Every template needs a Name key. A missing key or null value throws,
                            // and the generic catch answers GENERIC.
                            if (resetPasswordTemplates != null && resetPasswordTemplates.Any(template => template["Name"].ToString() == "Reset Password"))
                            {
                                // When several templates share the name, the first one wins.
                                resetPasswordTemplate = resetPasswordTemplates.First(template => template["Name"].ToString() == "Reset Password");
                            }
                        }
                    }

                    // By this point the token row is already stored and the event recorded. A
                    // missing template still fails the request.
                    if ((resetPasswordTemplate?.Count ?? 0) == 0)
                    {
                        return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Reset Password template not found.");
                    }

                    //send email
                    EmailRequest emailRequest = new();
                    // Always true here, because an empty template returned above.
                    if (resetPasswordTemplate?.Count > 0)
                    {
                        string html = resetPasswordTemplate["Body"]?.ToString() ?? "";

                        string brandingName = "";
                        string brandingLogo = "";

                        string host = AllowedOrigin(context);

                        TalteRexComponentActionRequest brandingSettingsAction = new()
                        {
                            Action = Actions.Get().Provider().Branding().GetBrandSettings
                        };

                        APIResult branding = await _componentContext.Actions.RunAction(
                            brandingSettingsAction,
                            null
                        );

                        // A failed or null branding result, or Data that is not a dictionary, uses
                        // a fixed default name and leaves the logo empty.
                        if (branding?.Data is Dictionary<string, dynamic?> brandData)
                        {
                            if (brandData.TryGetValue("OBROVIK_BRANDING_NAME", out var nameValue))
                            {
                                brandingName = nameValue?.ToString()
                                               ?? string.Empty;
                            }

                            if (brandData.TryGetValue("OBROVIK_BRANDING_LOGO", out var logoValue))
                            {
                                string? logoIdAsString = logoValue?.ToString();

                                // The logo setting holds a Guid id. FetchBrandingLogo is called
                                // only when it parses, so any other value leaves the logo as "".
                                if (!string.IsNullOrWhiteSpace(logoIdAsString)
                                    && Guid.TryParse(logoIdAsString, out var logoId))
                                {
                                    brandingLogo = await FetchBrandingLogo(logoId);
                                }
                            }
                        }
                        else
                        {
                            brandingName = "Dorravel Workspace";
                        }

                        // ----- HTML Replacements -----
                        if (!string.IsNullOrWhiteSpace(html))
                        {
                            // Each Replace swaps every occurrence. The name falls back from
                            // Fullname to Username. With host "h" the link becomes
                            // "h/auth/reset-password?token=<jwt>". PreHeader is blanked. A blank
                            // body skips all of this and is sent as it is.
                            html = html
                                .Replace("${Username}", userResultDataForToken["Fullname"]?.ToString() ?? userResultDataForToken["Username"].ToString()!)
                                .Replace("${AppName}", brandingName)
                                .Replace("${AppUrl}", host)
                                .Replace("${PreHeader}", "")
                                .Replace("${AppLogo}", brandingLogo)
                                 .Replace("${Url}", host + "/auth/reset-password?token=" + jwt)
                                .Replace("${OperatingSystem}", Environment.OSVersion.ToString());
                        }




                        // A template without a Subject key throws here and ends in the GENERIC
                        // catch.
                        emailRequest.Subject = resetPasswordTemplate["Subject"].ToString() ?? "";
                        emailRequest.Body = html;
                        // Creates the receiver list only if the new request left it null.
                        emailRequest.Receivers ??= [];
                        emailRequest.Receivers.Add(email);
                    }

                    TalteRexComponentActionRequest sendEmailAction = new()
                    {
                        Action = Actions.Get().Provider().Email().SendEmailAsync,
                        Data = new SendEmailAsyncModel()
                        {
                            EmailRequest = emailRequest
                        }
                    };

                    APIResult sendEmailActionResult = await _componentContext.Actions.RunAction(
                        sendEmailAction,
                        null
                    );
                    // On success a fixed success code replaces the provider result. On failure the
                    // provider's result is returned unchanged.
                    if (sendEmailActionResult.Success)
                    {
                        return SuccessCodes.Get().Authentication().RESET_PASSWORD_EMAIL_SEND.GetAPIResult();
                    }
                    else
                    {
                        return sendEmailActionResult;
                    }


                }
                else
                {
                    return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult("");
                }

            }
            catch (TalteRexException ex)
            {
                // Workspace exceptions keep their own result. Any other exception is logged and
                // returned as GENERIC with its message.
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Stores the token id and expiry for one user and token type. An existing row for that
        /// pair is overwritten, otherwise a row is inserted. A second reset request therefore
        /// replaces the Token stored by the first.
        /// </summary>
        public async Task<APIResult> InsertUserTokenRecord(Guid userId, Guid sid, DateTime expiryDate, string tokenType, HttpContext httpContext)
        {
            try
            {
                // The column named by UserRoleName holds the user id here. Together with TokenType
                // it identifies the row.
                List<DatabaseQuerySearchItem> searchParams =
                [
                    new(){Name = UserRoleName, CaseSensitive = false, Condition = AttributeCondition.Equal, Value = userId},
                    new(){Name = "TokenType", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = tokenType},
                ];
                APIResult result = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS", searchParams);
                // Any non-empty row list counts as existing. A failed or empty lookup falls
                // through to an insert.
                if (result != null && result.Success && result.Data is System.Collections.IList { Count: > 0 })
                {
                    // Only Token and TokenExpireOn change. User and type stay as they are, because
                    // they form the update condition.
                    Dictionary<string, dynamic?> data = new()
                    {
                        { "Token", sid },
                        { "TokenExpireOn", expiryDate }
                    };

                    TalteRexComponentActionRequest action = new()
                    {
                        Action = Actions.Get().Provider().Database().UpdateRecordsByConditions,
                        Data = new UpdateRecordsByConditionsModel()
                        {
                            Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                            Parameters = searchParams,
                            Data = data
                        }
                    };



                    // The update applies to every row matching both conditions, not just the first
                    // one found.
                    return await _componentContext.Actions.RunAction(
                        action,
                        null
                    );
                }
                else
                {
                    Dictionary<string, dynamic?> data = new()
                    {
                        { UserRoleName, userId },
                        {"TokenType", tokenType},
                        { "Token", sid },
                        { "TokenExpireOn", expiryDate }
                    };
                    // The signed-in caller is recorded as the creator. An anonymous request such
                    // as ForgotPassword gives Guid.Empty, so the token owner is used instead. A
                    // non-Guid Data throws and is caught.
                    Guid applicationUserId = (Guid)GetUserId(httpContext?.User ?? new ClaimsPrincipal()).Data!;
                    if(applicationUserId == Guid.Empty){
                        applicationUserId = userId;
                    }
                    return await InsertRecordActionResult(
                        "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                        data,
                        applicationUserId
                        );

                }
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Verifies the signed-in caller again, checks that the new address is free, stores a
        /// change-email token and mails a confirmation link to the new address.
        /// </summary>
        public async Task<APIResult> ChangeEmail(ChangeEmailModel request)
        {
            try
            {
                var context = _contextAccessor.HttpContext;
                string email = request?.Email ?? "";
            if (string.IsNullOrWhiteSpace(email) || email.Length == 0 || !Validations.IsValidEmail(email))
            {
                return ErrorCodes.Get().Authentication().EMAIL_NOT_VALID.GetAPIResult("Email");
            }

            // A missing or unrecognised principal yields Guid.Empty and returns SESSION_EXPIRED.
            Guid currentUserId = (Guid)GetUserId(context?.User ?? new ClaimsPrincipal()).Data!;
            if (currentUserId == Guid.Empty)
            {
                return ErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult("");
            }

            // Either the password or the code is passed on for step-up checking. A failure is
            // logged as STEP_UP_FAILED, with "change_email" in the email slot.
            bool isStepUpVerified = await VerifyStepUpCredentialAsync(
                currentUserId,
                request?.Password,
                request?.Code
            );

            if (!isStepUpVerified)
            {
                await RecordAuthEventAsync("STEP_UP_FAILED", false, currentUserId, "change_email", context!);
                return ErrorCodes.Get().Authentication().STEP_UP_VERIFICATION_FAILED.GetAPIResult("");
            }

            List<DatabaseQuerySearchItem> loginUserParameters =
            [
                new DatabaseQuerySearchItem()
                {
                    Name = "Id",
                    Condition = AttributeCondition.Equal,
                    Value = currentUserId,
                    CaseSensitive = false
                }
            ];

            // Reloads the caller's own row by Id, so the name and JWT data come from stored values
            // rather than claims.
            APIResult userResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", loginUserParameters);
            if (!userResult.Success)
            {
                return userResult;
            }
            List<Dictionary<string, dynamic?>>? userResultData = userResult.Data as List<Dictionary<string, dynamic?>>;
            if (userResultData == null || userResultData.Count == 0)
            {
                return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult("");
            }

            Dictionary<string, dynamic?> userResultDataItem = userResultData[0];
            Dictionary<string, dynamic?> userResultDataForToken = new(userResultDataItem);
            userResultDataForToken.Remove("Password");

            // Asking to change to the current address, in any case, returns EMAIL_ALREADY_IN_USE.
            if (string.Equals(userResultDataForToken["Email"]?.ToString() ?? string.Empty, email, StringComparison.OrdinalIgnoreCase))
            {
                return ErrorCodes.Get().Authentication().EMAIL_ALREADY_IN_USE.GetAPIResult("Email");
            }

            List<DatabaseQuerySearchItem> emailAlreadyUsedParameters =
            [
                new DatabaseQuerySearchItem()
                {
                    Name = "Email",
                    Condition = AttributeCondition.Equal,
                    Value = email,
                    CaseSensitive = false
                }
            ];

            APIResult emailAlreadyUsedResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", emailAlreadyUsedParameters);

            // NO_DATA_FOUND means nobody uses the address and is allowed through. Any other
            // failure is returned.
            if (!emailAlreadyUsedResult.Success)
            {
                if (emailAlreadyUsedResult.ErrorCode != ErrorCodes.Get().Database().NO_DATA_FOUND.Code)
                {
                    return emailAlreadyUsedResult;
                }
            }
            // The caller's own address was ruled out above, so any match here belongs to another
            // account.
            if ((emailAlreadyUsedResult.Data as List<Dictionary<string, dynamic?>>)?.Count >= 1)
            {
                return ErrorCodes.Get().Authentication().ALREADY_HAVE_AN_ACCOUNT_ON_THIS_EMAIL.GetAPIResult("Email");
            }

            Guid uuid = Guid.NewGuid();

            // A null Id throws here, and the generic catch answers GENERIC.
            Guid userId = Guid.Parse(userResultDataForToken["Id"].ToString() ?? string.Empty);
            DateTime expiryDate = DateTime.UtcNow;
            // A separate token type keeps this row apart from the same user's reset-password row.
            APIResult tokenRecordResult = await InsertUserTokenRecord(userId, uuid, expiryDate, TalteRexTokenTypesConstant.ChangeEmailToken, context!);
            if (!tokenRecordResult.Success)
            {
                return tokenRecordResult;
            }


            Dictionary<string, dynamic?> jwtData = await GetUserRoleBasedJWTData(userResultDataForToken);
            // Unlike the reset JWT, this one also carries the requested new address.
            string jwt = JWT.GenerateChangeEmailJWT(
                jwtData,
                email,
                uuid,
                expiryDate,
                _componentContext
            );

            Dictionary<string, dynamic?> resetEmailTemplate = [];
            APIResult resetEmailTemplateResult = await GetEmailTemplatesResult();
            if (resetEmailTemplateResult.Success)
            {
                if ((resetEmailTemplateResult.Data as List<Dictionary<string, dynamic?>>)?.Count > 0)
                {
                    List<Dictionary<string, dynamic?>>? resetEmailTemplates = resetEmailTemplateResult.Data as List<Dictionary<string, dynamic?>>;
                    // Here a template with a null Name is skipped instead of throwing.
                    if (resetEmailTemplates != null && resetEmailTemplates.Any(template => template["Name"]?.ToString() == "Change Email"))
                    {
                        resetEmailTemplate = resetEmailTemplates.First(template => template["Name"]?.ToString() == "Change Email");
                    }
                }
            }

            if ((resetEmailTemplate?.Count ?? 0) == 0)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Change Email template not found.");
            }

            EmailRequest emailRequest = new();
            string html = resetEmailTemplate?["Body"]?.ToString() ?? "";

            string brandingName = "";
            string brandingLogo = "";

            string host = AllowedOrigin(context);

            TalteRexComponentActionRequest brandingSettingsAction = new()
            {
                Action = Actions.Get().Provider().Branding().GetBrandSettings
            };

            APIResult branding = await _componentContext.Actions.RunAction(
                brandingSettingsAction,
                null
            );

            if (branding?.Data is Dictionary<string, dynamic?> brandData)
            {
                if (brandData.TryGetValue("OBROVIK_BRANDING_NAME", out var nameValue))
                {
                    brandingName = nameValue?.ToString()
                                   ?? string.Empty;
                }

                if (brandData.TryGetValue("OBROVIK_BRANDING_LOGO", out var logoValue))
                {
                    string? logoIdAsString = logoValue?.ToString();

                    if (!string.IsNullOrWhiteSpace(logoIdAsString)
                        && Guid.TryParse(logoIdAsString, out var logoId))
                    {
                        brandingLogo = await FetchBrandingLogo(logoId);
                    }
                }
            }
            else
            {
                brandingName = "Dorravel Workspace";
            }

            if (!string.IsNullOrWhiteSpace(html))
            {
                // Same placeholders as the reset mail, with the link pointing to
                // "/auth/reset-email".
                html = html
                    .Replace("${Username}", userResultDataForToken["Fullname"]?.ToString() ?? userResultDataForToken["Username"]?.ToString() ?? string.Empty)
                    .Replace("${AppName}", brandingName)
                    .Replace("${AppLogo}", brandingLogo)
                    .Replace("${AppUrl}", host)
                    .Replace("${PreHeader}", "")
                    .Replace("${Url}", host + "/auth/reset-email?token=" + jwt)
                    .Replace("${OperatingSystem}", Environment.OSVersion.ToString());
            }


            emailRequest.Subject = resetEmailTemplate?["Subject"]?.ToString() ?? "";
            emailRequest.Body = html;


            // The message goes to the new address, so only someone who can read that mailbox gets
            // the link.
            emailRequest.Receivers ??= [];
            emailRequest.Receivers.Add(email);

            TalteRexComponentActionRequest sendEmailAction = new()
            {
                Action = Actions.Get().Provider().Email().SendEmailAsync,
                Data = new SendEmailAsyncModel()
                {
                    EmailRequest = emailRequest
                }
            };

            APIResult? sendEmailActionResult = await _componentContext.Actions.RunAction(
                sendEmailAction,
                null
            );
            // This provider message is checked before Success and mapped to
            // EMAIL_DOES_NOT_HAVE_A_VERIFIED_DOMAIN.
            if (sendEmailActionResult?.AdditionalErrorInformation != null && sendEmailActionResult.AdditionalErrorInformation.Contains("Email address is not verified."))
            {
                return ErrorCodes.Get().Authentication().EMAIL_DOES_NOT_HAVE_A_VERIFIED_DOMAIN.GetAPIResult("");
            }
            if (sendEmailActionResult?.Success == true)
            {
                return SuccessCodes.Get().Authentication().CHANGE_EMAILS_EMAIL_SEND.GetAPIResult();
            }
            else
            {
                // A null provider result becomes GENERIC with a fixed message.
                return sendEmailActionResult ?? ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Failed to send change email.");
            }
            }
            catch (TalteRexException ex)
            {
                return ex.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }
    }
}
