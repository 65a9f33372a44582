/*
 * Resolves the current caller's user record and sends an advisory email after a sign-in from a new
 * device, routing all database, branding and email work through component actions run by
 * _componentContext.Actions. VerifyToken tries three sources in a fixed order: the signed-in
 * principal's user id, then the access-token cookie, then the refresh-token cookie. Each id it
 * finds is looked up in the users collection through GetRecordsActionResult.
 * SendNewDeviceEmailAsync finds a named template, fills its placeholders with branding, request
 * origin and session details, then sends it and swallows any failure. IsUserLimitReached compares
 * the row count of the users collection against an instance entitlement.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using TalteRex.Abstractions.Providers.Email;
using System.Net.Mail;
using System.Security.Claims;
using TalteRex.Plugin.Authentication.Identity.ModelsValidators.Users;
using TalteRex.Abstractions.Providers.Branding;

namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
    /// <summary>
    /// Best-effort "new device" notification. Looks up the row at
    /// <c>OBROVIK_PROVIDER_EMAIL_TEMPLATES</c> named <c>New Device Sign-In</c> and, if the
    /// admin has seeded it, renders the body with the new
    /// session's metadata and emails it to the user. If the template is missing the
    /// notification is simply skipped — auth itself is unaffected.
    /// </summary>
    private async Task SendNewDeviceEmailAsync(Dictionary<string, object> user, HttpContext httpContext)
    {
        // The whole body sits in one try, so any exception here only logs a warning and returns
        // normally. That includes a template row without a "Body" or "Subject" key, or a component
        // action that throws.
        try
        {
            object? emailObj;
            // A user with no Email key, a null value or a blank address gets no email, and the
            // method returns before any database call.
            string email = user.TryGetValue("Email", out emailObj) ? emailObj?.ToString() ?? "" : "";
            if (string.IsNullOrWhiteSpace(email))
            {
                return;
            }

            // The whole templates collection is fetched without a filter and the row is picked in
            // memory, using an exact, case-sensitive name comparison.
            Abstractions.Core.APIResult templatesResult = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_EMAIL_TEMPLATES",
                null,
                null,
                null);

            // This starts empty so that a failed query, Data that is not a list, or no matching
            // row all reach the same Count == 0 skip below.
            Dictionary<string, object> template = new Dictionary<string, object>();
            if (templatesResult.Success)
            {
                List<Dictionary<string, object>>? records =
                    templatesResult.Data as List<Dictionary<string, object>>;
                if (records is not null && records.Any(t => t["Name"].ToString() == "New Device Sign-In"))
                {
                    // When several rows share the name, the first one in the returned list order
                    // is used.
                    template = records.First(t => t["Name"].ToString() == "New Device Sign-In");
                }
            }

            if ((template?.Count ?? 0) == 0)
            {
                _logger.LogInformation(
                    "Skipping new-device email: no 'New Device Sign-In' email template configured.");
                return;
            }

            // A null Body becomes an empty string, which skips the substitution below while still
            // sending an email with an empty body.
            string html = template["Body"]?.ToString() ?? "";
            // These defaults remain when brand settings are absent or lack the keys.
            string brandingName = "Dorravel Workspace";
            string brandingLogo = "";
            // The origin is reduced to scheme, host and port, or is empty. When it is empty,
            // ${AppUrl} becomes empty and ${Url} becomes only the relative sessions path.
            string host = GetRequestOrigin(httpContext);

            TalteRexComponentActionRequest brandingRequest = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Branding().GetBrandSettings,
            };
            // The branding result is used only when its Data is a dictionary; any other shape
            // keeps the defaults.
            Dictionary<string, object>? brandSettings =
                (await _componentContext.Actions.RunAction(brandingRequest))?.Data as Dictionary<string, object>;
            if (brandSettings is not null)
            {
                if (brandSettings.TryGetValue("OBROVIK_BRANDING_NAME", out object? brandNameObj))
                {
                    // A null stored name keeps the default rather than clearing it.
                    brandingName = brandNameObj?.ToString() ?? brandingName;
                }

                if (brandSettings.TryGetValue("OBROVIK_BRANDING_LOGO", out object? brandLogoObj))
                {
                    string? logoId = brandLogoObj?.ToString();
                    // FetchLogo is called only when the stored logo value parses as a Guid;
                    // otherwise ${AppLogo} is replaced with an empty string.
                    if (!string.IsNullOrWhiteSpace(logoId) && Guid.TryParse(logoId, out Guid logoGuid))
                    {
                        brandingLogo = await FetchLogo(logoGuid);
                    }
                }
            }

            // The fingerprint and IP are taken from the current request, so they describe the
            // sign-in that triggered this call.
            string device = ComputeDeviceFingerprint(httpContext);
            string ip = GetClientIp(httpContext);
            // The full name is preferred for ${Username}; the username is used only when the full
            // name is missing or blank.
            string userFullName = user.TryGetValue("Fullname", out object? nObj) ? nObj?.ToString() ?? "" : "";
            string username = user.TryGetValue("Username", out object? uObj) ? uObj?.ToString() ?? "" : "";

            // Every inserted value except the empty pre-header and the time is HTML-encoded, so
            // characters such as < or & in names or the host appear as text. The "u" time format
            // yields only digits, dashes, colons, a space and Z.
            if (!string.IsNullOrWhiteSpace(html))
            {
                html = html
                    .Replace("${Username}", System.Net.WebUtility.HtmlEncode(!string.IsNullOrWhiteSpace(userFullName) ? userFullName : username))
                    .Replace("${AppName}", System.Net.WebUtility.HtmlEncode(brandingName))
                    .Replace("${AppUrl}", System.Net.WebUtility.HtmlEncode(host))
                    .Replace("${PreHeader}", "")
                    .Replace("${AppLogo}", System.Net.WebUtility.HtmlEncode(brandingLogo))
                    .Replace("${Device}", System.Net.WebUtility.HtmlEncode(device))
                    .Replace("${IpAddress}", System.Net.WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(ip) ? "unknown" : ip))
                    .Replace("${SignInTime}", DateTime.UtcNow.ToString("u"))
                    .Replace("${Url}", System.Net.WebUtility.HtmlEncode(host + "/plugin/identity/sessions"));
            }

            // A null Subject falls back to a fixed subject line, and the user's own address is the
            // only receiver.
            EmailRequest emailRequest = new EmailRequest()
            {
                Subject = template["Subject"]?.ToString() ?? "New sign-in to your account",
                Body = html,
                Receivers = [email],
            };

            TalteRexComponentActionRequest actionRequest = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Email().SendEmailAsync,
                Data = new SendEmailAsyncModel() { EmailRequest = emailRequest },
            };
            // The send result is not inspected, so only a thrown exception reaches the warning
            // log.
            await _componentContext.Actions.RunAction(actionRequest);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to send new-device sign-in email");
            // The email is advisory; never block the authentication response.
        }
    }

    /// <summary>
    /// Returns the scheme, host and port of the Origin header when it is an absolute http or https
    /// URI, dropping any path or query. It returns an empty string when the header is absent,
    /// relative or uses another scheme.
    /// </summary>
    private static string GetRequestOrigin(HttpContext? httpContext)
    {
        // A missing header gives an empty value whose ToString is "", and TryCreate rejects that.
        string origin = httpContext?.Request?.Headers["Origin"].ToString() ?? "";
        if (Uri.TryCreate(origin, UriKind.Absolute, out Uri? originUri) &&
            (originUri.Scheme == Uri.UriSchemeHttp || originUri.Scheme == Uri.UriSchemeHttps))
        {
            return originUri.GetLeftPart(UriPartial.Authority);
        }

        return "";
    }

    /// <summary>
    /// Wraps one insert in a database InsertRecord component action, passing userId through
    /// unchanged even when null. The action's result is returned without interpretation.
    /// </summary>
    public async Task<APIResult> InsertRecordActionResult(
        string collection,
        Dictionary<string, object> data,
        Guid? userId = null)
    {
        TalteRexComponentActionRequest request =
            new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel()
                {
                    Collection = collection,
                    Data = data,
                    UserId = userId,
                },
            };
        return await _componentContext.Actions.RunAction(request);
    }

    /// <summary>
    /// Builds a GetRecords action for one collection. Parameters and selectSettings are set on the
    /// model only when given, so the model's own defaults apply otherwise.
    /// </summary>
    public async Task<APIResult> GetRecordsActionResult(
        string collection,
        List<DatabaseQuerySearchItem>? parameters = null,
        SelectSettings? selectSettings = null,
        HttpContext? httpContext = null)
    {
        GetRecordsModel getRecordsModel = new GetRecordsModel()
        {
            Collection = collection,
        };

        if (parameters != null) { getRecordsModel.Parameters = parameters; }
        if (selectSettings != null) { getRecordsModel.SelectSettings = selectSettings; }

        TalteRexComponentActionRequest request =
            new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = getRecordsModel,
            };

        return await _componentContext.Actions.RunAction(request);
    }

    /// <summary>
    /// Returns the first outcome among three sources: the principal's id, the access-token cookie,
    /// then the refresh-token cookie. An expired access token ends the call at once, and the
    /// refresh-token cookie is tried only when no earlier source produced a user id.
    /// </summary>
    public async Task<APIResult> VerifyToken()
    {
        try
        {
            HttpContext? httpContext = _contextAccessor.HttpContext;
            // Data is unboxed as a Guid. An anonymous request is checked against an empty
            // principal, and null or non-Guid Data throws into the generic catch below.
            Guid userId = (Guid)GetUserId(httpContext?.User ?? new ClaimsPrincipal()).Data!;
            if (userId != Guid.Empty)
            {
                List<DatabaseQuerySearchItem> parameters =
                [
                    new DatabaseQuerySearchItem()
                    {
                        Name = "Id",
                        Condition = AttributeCondition.Equals,
                        Value = userId,
                    },
                ];
                APIResult result = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", parameters);
                if (!result.Success)
                {
                    return result;
                }

                List<Dictionary<string, object>> records =
                    result.Data as List<Dictionary<string, object>> ?? [];

                if ((records?.Count ?? 0) > 0)
                {
                    // The row is copied before Password and Photo are removed, leaving the query
                    // result's dictionary untouched; IsRoot is added only to the copy.
                    Dictionary<string, object> filteredUser = new Dictionary<string, object>(records![0]);
                    filteredUser.Remove("Password");
                    filteredUser.Remove("Photo");
                    filteredUser["IsRoot"] = await IsRootUser(userId);
                    return SuccessCodes.Get().Authentication().USER_LOADED.GetAPIResult(filteredUser);
                }


                // A valid principal id with no matching row yields USER_NOT_FOUND, while the
                // cookie branches report SESSION_NOT_FOUND for the same situation.
                return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();
            }
            else if (httpContext?.Request.Cookies != null &&
                     httpContext.Request.Cookies.TryGetValue(TalteRexCookie.AccessToken.ToString(), out string? accessToken) &&
                     !string.IsNullOrWhiteSpace(accessToken))
            {
                // An expired access token returns SESSION_EXPIRED here without consulting the
                // refresh-token cookie.
                bool isExpired = JWT.IsJWTExpired(accessToken);
                if (isExpired)
                {
                    return ErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult();
                }

                // When the token carries no usable id, control falls through to the refresh-token
                // check instead of returning.
                userId = JWT.GetUserId(accessToken);
                if (userId != Guid.Empty)
                {
                    List<DatabaseQuerySearchItem> parameters =
                    [
                        new DatabaseQuerySearchItem()
                        {
                            Name = "Id",
                            Condition = AttributeCondition.Equals,
                            Value = userId,
                        },
                    ];

                    APIResult result = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", parameters);
                    if (!result.Success)
                    {
                        return result;
                    }

                    List<Dictionary<string, object>> records =
                        result.Data as List<Dictionary<string, object>> ?? [];

                    if ((records?.Count ?? 0) > 0)
                    {
                        // This branch returns whatever GetUserInfo builds from the row, rather
                        // than the filtered copy used by the other two branches.
                        return await GetUserInfo(records![0], httpContext, true, true);
                    }

                    return ErrorCodes.Get().Authentication().SESSION_NOT_FOUND.GetAPIResult();
                }
            }

            // Reached only when the principal gave no id and the access-token cookie was missing,
            // blank or had no user id.
            if (httpContext?.Request.Cookies != null && httpContext.Request.Cookies.Keys.Contains(TalteRexCookie.RefreshToken.ToString()))
            {
                // The cookie must be present and non-blank; otherwise the call ends with the final
                // SESSION_NOT_FOUND.
                if (!string.IsNullOrWhiteSpace(httpContext.Request.Cookies[TalteRexCookie.RefreshToken.ToString()]))
                {
                    string? refreshToken = httpContext.Request.Cookies[TalteRexCookie.RefreshToken.ToString()];
                    if (!string.IsNullOrWhiteSpace(refreshToken))
                    {
                        // Only the refresh token's expiry is checked here; the id comes separately
                        // from GetUserIdFromRefreshToken.
                        bool isExpired = JWT.IsJWTExpired(refreshToken);
                        if (isExpired)
                        {
                            return ErrorCodes.Get().Authentication().SESSION_EXPIRED.GetAPIResult();
                        }
                    }
                    userId = await GetUserIdFromRefreshToken(httpContext);
                    if (userId != Guid.Empty)
                    {
                        List<DatabaseQuerySearchItem> parameters =
                        [
                            new DatabaseQuerySearchItem()
                            {
                                Name = "Id",
                                Condition = AttributeCondition.Equals,
                                Value = userId,
                            },
                        ];
                        APIResult result = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", parameters);
                        if (!result.Success)
                        {
                            return result;
                        }

                        List<Dictionary<string, object>> records =
                            result.Data as List<Dictionary<string, object>> ?? [];

                        if ((records?.Count ?? 0) > 0)
                        {
                            Dictionary<string, object> filteredUser = new Dictionary<string, object>(records![0]);
                            filteredUser.Remove("Password");
                            filteredUser.Remove("Photo");
                            filteredUser["IsRoot"] = await IsRootUser(userId);
                            return SuccessCodes.Get().Authentication().USER_LOADED.GetAPIResult(filteredUser);
                        }

                        return ErrorCodes.Get().Authentication().SESSION_NOT_FOUND.GetAPIResult();
                    }

                    // A refresh token that yields no id gives USER_NOT_FOUND, while a found id
                    // with no row gives SESSION_NOT_FOUND. This is the reverse of the principal
                    // branch.
                    return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();
                }
            }
            return ErrorCodes.Get().Authentication().SESSION_NOT_FOUND.GetAPIResult();
        }
        catch (TalteRexException ex)
        {
            // A TalteRexException already carries its own result, which is returned without
            // logging.
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            // Any other exception is logged, and its message is returned inside a generic error
            // result.
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Returns true once the user count meets or exceeds the entitlement. For example, 50 users
    /// against 50 allowed gives true, and 49 gives false. A missing entitlement falls back to
    /// int.MaxValue.
    /// </summary>
    public async Task<bool> IsUserLimitReached()
    {
        int currentUsers = await GetCurrentUserCount();
        int maxAllowed = (await _obrovikEntitlements.GetInstanceEntitlementByCode("OBROVIK_IDENTITY_MAX_USERS"))?.GetInt(int.MaxValue) ?? int.MaxValue;

        return currentUsers >= maxAllowed;
    }

    private async Task<int> GetCurrentUserCount()
    {
        TalteRexComponentActionRequest request =
            new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel()
                {
                    Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                },
            };

        APIResult result = await _componentContext.Actions.RunAction(request);

        // Counts every row of an unfiltered query. A failed query or Data that is not a list
        // counts as zero, which makes IsUserLimitReached return false.
        return (result.Data as List<Dictionary<string, object>> ?? []).Count;
    }
}
