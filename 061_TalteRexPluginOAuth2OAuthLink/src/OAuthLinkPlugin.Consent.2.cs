/*
 * Renders the HTML pages of the OAuth 2 browser flow and completes the authorization step. Login,
 * SignUp and Consent each pass the tier check first, load an HTML template by name from the forms
 * collection, fill its ${...} placeholders with branding, client details and the request host, and
 * return it as a text/html ContentResult. Consent also needs a signed-in user whose request token
 * passes RequestTokensVerification, and it builds scope rows by comparing the requested scopes
 * with GetUserScopes and the scope registry. Authenticate checks the same token and returns either
 * the URL from GenerateResponseURL or an error redirect to redirect_uri. AddClient stores a client
 * record with a generated id and secret.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Security.Claims;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.OAuth2;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.OAuth2.OAuthLink.Models;
using Microsoft.AspNetCore.Mvc;

namespace TalteRex.Plugin.OAuth2.OAuthLink
{
    public partial class OAuthLinkPlugin : TalteRexPluginBase, IOAuth2ProviderPlugin
    {
        /// <summary>
        /// Builds the login page. A failed tier check is returned unchanged before any form or
        /// client data is read.
        /// </summary>
        public async Task<APIResult> Login(OAuth2AuthorizationRequest parameters)
        {
            var tierCheck = await CheckOAuth2Tier();
            if (!tierCheck.Success)
            {
                return tierCheck;
            }

            HttpContext? httpContext = _httpContextAccessor.HttpContext;

            string html = "";
            // Reads every form row with no filter, and the template is picked from these rows in
            // memory.
            var result = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_FORMS", null, null);
            if (result.Success && ((result.Data as List<Dictionary<string, object>>)?.Count ?? 0) > 0)
            {
                // The form name is lowercased before comparing, so "OAuth2LoginForm" matches. When
                // no row matches, an empty dictionary is used, and html stays empty.
                Dictionary<string, object>? loginform = (result.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>())
                    .FirstOrDefault(form => form["Name"]?.ToString()?.ToLower() == "oauth2loginform") ?? new Dictionary<string, object>();
                // The lifted comparison is false for null, so an empty or missing form leaves html
                // as "".
                if (loginform?.Count > 0 && loginform["Content"] != null)
                    html = loginform["Content"].ToString() ?? "";
            }
            
            // A template that is only whitespace counts as missing and produces "Not found".
            if (!string.IsNullOrWhiteSpace(html))
            {
                var (brandingName, brandingLogo) = await GetOAuth2FormBrandingAsync(httpContext);
                string clientName = "";
                
                // The client is looked up by ClientId with a case-insensitive equality match on
                // parameters.client_id.
                var clientParams = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "ClientId",
                        CaseSensitive = false,
                        Condition = AttributeCondition.Equal,
                        Value = parameters.client_id
                    }
                };
                
                var clientResult = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS", clientParams, null);
                // Only the first matching row is used. With no match, clientName stays "" and
                // ${ClientName} becomes empty.
                var clientRecord = (clientResult.Data as List<Dictionary<string, object>>)?.FirstOrDefault();
                if (clientRecord?.Count > 0)
                    clientName = clientRecord?["Name"]?.ToString() ?? "";
                
                string host = GetRequestBaseUrl(httpContext);
                _logger.LogInformation("OAuth2 login host: " + host);
                // Each Replace swaps every occurrence of its placeholder, and placeholders that
                // are absent from the template are simply skipped.
                html = html.Replace("${AppName}", brandingName)
                           .Replace("${AppLogo}", brandingLogo)
                           .Replace("${ClientName}", clientName)
                           .Replace("${host}", host);
            } 
            else
            {
                // The missing-template text still goes out under DATA_LOADED_SUCCESSFULLY, so both
                // outcomes share the same code.
                html = "Not found";
            }

            var contentData = new ContentResult
            {
                Content = html,
                ContentType = "text/html"
            };
            return OAuth2SuccessCodeExtension.OAuth2(SuccessCodes.Get()).DATA_LOADED_SUCCESSFULLY.GetAPIResult(contentData);
        }

        /// <summary>
        /// Works like Login but uses the "oauth2signupform" template and does not log the host.
        /// </summary>
        public async Task<APIResult> SignUp(OAuth2AuthorizationRequest parameters)
        {
            var tierCheck = await CheckOAuth2Tier();
            if (!tierCheck.Success)
            {
                return tierCheck;
            }

            HttpContext? httpContext = _httpContextAccessor.HttpContext;

            string html = "";
            var result = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_FORMS", null, null);
            if (result.Success && ((result.Data as List<Dictionary<string, object>>)?.Count ?? 0) > 0)
            {
                Dictionary<string, object>? signUpForm = (result.Data as List<Dictionary<string, object>>)?.FirstOrDefault(form => form["Name"]?.ToString()?.ToLower() == "oauth2signupform");
                // A null Content value falls back to "" through ?., which leads to the "Not found"
                // branch.
                if(signUpForm?.Count > 0) html = signUpForm["Content"]?.ToString() ?? "";
            }

            if (!string.IsNullOrWhiteSpace(html))
            {
                var (brandingName, brandingLogo) = await GetOAuth2FormBrandingAsync(httpContext);
                string clientName = "";

                var clientParams = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "ClientId",
                        CaseSensitive = false,
                        Condition = AttributeCondition.Equal,
                        Value = parameters.client_id
                    }
                };

                var clientResult = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS", clientParams, null);
                var clientRecord = (clientResult.Data as List<Dictionary<string, object>>)?.FirstOrDefault();
                if (clientRecord?.Count > 0)
                    clientName = clientRecord?["Name"]?.ToString() ?? "";
                
                string host = GetRequestBaseUrl(httpContext);
                html = html.Replace("${AppName}", brandingName)
                           .Replace("${AppLogo}", brandingLogo)
                           .Replace("${ClientName}", clientName)
                           .Replace("${host}", host);
            }
            else
            {
                html = "Not found";
            }

            var contentData = new ContentResult
            {
                Content = html,
                ContentType = "text/html"
            };
            return OAuth2SuccessCodeExtension.OAuth2(SuccessCodes.Get()).DATA_LOADED_SUCCESSFULLY.GetAPIResult(contentData);
        }

        /// <summary>
        /// Everything in the body is inside the try, so any exception is shown to the browser as
        /// "Authorization session timeout: " followed by its message.
        /// </summary>
        public async Task<APIResult> Consent(OAuth2AuthorizationRequest parameters)
        {
            try
            {
                var tierCheck = await CheckOAuth2Tier();
                if (!tierCheck.Success)
                {
                    return tierCheck;
                }

                HttpContext? httpContext = _httpContextAccessor.HttpContext;
                Guid userId = await GetUserId();
                // A null parameters object or token becomes "", which the blank-token check below
                // catches.
                string requestToken = parameters?.request_token ?? "";

                // Verification runs before the failure checks. Only its result decides whether the
                // page is built, and failureReason only supplies the text shown on failure.
                bool isTokensVerified = RequestTokensVerification(userId, requestToken);

                string html = "";
                string failureReason = "";
                // The checks run in order, and the first one that matches sets the reason. A
                // missing user is reported before a missing token, and a missing token before a
                // token that fails verification.
                if (userId == Guid.Empty)
                {
                    failureReason = "Not logged in. Open /OAuth2/Authorize again after signing in.";
                }
                else if (string.IsNullOrWhiteSpace(requestToken))
                {
                    failureReason = "Missing request_token. Start from /OAuth2/Authorize (do not open Consent directly).";
                }
                else if (!isTokensVerified)
                {
                    failureReason = "Authorization session invalid or expired. Start again from /OAuth2/Authorize.";
                }

                if (isTokensVerified)
                {
                    var result = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_FORMS", null, null);
                    if (result.Success && ((result.Data as List<Dictionary<string, object>>)?.Count ?? 0) > 0)
                    {
                        Dictionary<string, object>? consentform = (result.Data as List<Dictionary<string, object>>)?.FirstOrDefault(form => form["Name"]?.ToString()?.ToLower() == "oauth2consentform");
                        if (consentform?.Count > 0) html = consentform?["Content"]?.ToString() ?? "";
                    }
                    // A blank template replaces any earlier reason with the form-not-found
                    // message.
                    if (string.IsNullOrWhiteSpace(html))
                    {
                        failureReason = "OAuth2ConsentForm not found in forms collection.";
                    }
                    else if (userId != Guid.Empty)
                    {
                        // The signed-in user's row is looked up by Id so the page can show that
                        // user's email.
                        var conditions = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                Name = "Id",
                                CaseSensitive = false,
                                Condition = AttributeCondition.Equal,
                                Value = userId
                            }
                        };

                var apiResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", conditions, null);
                var userResult = apiResult.Data as List<Dictionary<string, object>>;
                // The page is filled only when the user row exists. Otherwise the else branch
                // clears html so that the failure text is returned.
                if ((userResult?.Count ?? 0) > 0)
                    {
                        string content = html;
                        var (brandingName, brandingLogo) = await GetOAuth2FormBrandingAsync(httpContext);
                        string clientName = "";
                        string clientDescription = "";
                        var clientParams = new List<DatabaseQuerySearchItem>
                        {
                            new DatabaseQuerySearchItem
                            {
                                Name = "ClientId",
                                CaseSensitive = false,
                                Condition = AttributeCondition.Equal,
                                Value = parameters.client_id
                            }
                        };
                        
                        var clientResult = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS", clientParams, null);
                        var clientRecord = (clientResult.Data as List<Dictionary<string, object>>)?.FirstOrDefault();
                        // Name and Description both come from the first client row and stay ""
                        // when no client matches.
                        if (clientRecord?.Count > 0)
                        {
                            clientName = clientRecord["Name"]?.ToString() ?? "";
                            clientDescription = clientRecord["Description"]?.ToString() ?? "";
                        }
                        
                        string email = userResult[0]["Email"]?.ToString() ?? "";
                        string host = GetRequestBaseUrl(httpContext);
                        
                        content = content.Replace("${AppName}", brandingName)
                                         .Replace("${AppLogo}", brandingLogo)
                                         .Replace("${ClientName}", clientName)
                                         .Replace("${ClientDescription}", clientDescription)
                                         .Replace("${host}", host)
                                         .Replace("${Email}", email)
                                         .Replace("${EmailFirstLetter}", string.IsNullOrEmpty(email) ? "?" : email[0].ToString());
                        var rawScopeParam = parameters.scope ?? "";
                        var decodedScopeParam = DecodeScopeParam(rawScopeParam);
                        Console.WriteLine($"[OAuth2][Consent] Raw parameters.scope='{rawScopeParam}'");
                        Console.WriteLine($"[OAuth2][Consent] Decoded scope='{decodedScopeParam}'");
                        // When GetUserScopes returns Data that is not a string,
                        // allowedScopesString is null and the allowed list ends up empty.
                        var allowedScopesString = (await GetUserScopes(decodedScopeParam)).Data as string;
                        Console.WriteLine($"[OAuth2][Consent] GetUserScopes returned='{allowedScopesString}'");
                        // Allowed scopes are lowercased so that they match the lowercased
                        // requested slugs.
                        var allowedScopesList = (allowedScopesString ?? "").ToLower()
                            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                            .ToList();
                        // Requested scopes are trimmed, lowercased and deduplicated, with "openid"
                        // removed. For example, "openid Profile profile files.write" becomes
                        // [profile, files.write].
                        var requestedScopesList = (decodedScopeParam ?? "")
                            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => s.Trim().ToLower())
                            .Where(s => !string.IsNullOrWhiteSpace(s) && s != "openid")
                            .Distinct()
                            .ToList();
                        Console.WriteLine($"[OAuth2][Consent] Requested (excl openid): [{string.Join(" | ", requestedScopesList)}]");
                        Console.WriteLine($"[OAuth2][Consent] Allowed: [{string.Join(" | ", allowedScopesList)}]");

                        // Reads the whole scope registry. If the read fails, no rows are built at
                        // all, and all three scope placeholders become empty.
                        var scopeResult = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_SCOPES", null, null);
                        string allowedScopes = "";
                        string rejectedScopes = "";
                        if (scopeResult.Success)
                        {
                            var scopeResultData = scopeResult.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();
                            // Registry slugs are trimmed and lowercased to match the requested
                            // slugs. When several rows share a slug, the first one is kept.
                            var scopesBySlug = scopeResultData
                                .Where(s => !string.IsNullOrWhiteSpace(s.GetValueOrDefault("Slug")?.ToString()))
                                .GroupBy(s => s["Slug"].ToString()!.Trim().ToLower())
                                .ToDictionary(g => g.Key, g => g.First());

                            foreach (var requestedScope in requestedScopesList)
                            {
                                // inCatalog is only written to the console log and does not affect
                                // the result.
                                bool inCatalog = scopesBySlug.ContainsKey(requestedScope);
                                var isAllowed = allowedScopesList.Contains(requestedScope);
                                // The default title is the HTML-encoded slug. A registry Title, or
                                // failing that its Slug, replaces it when the slug is found.
                                string title = System.Net.WebUtility.HtmlEncode(requestedScope);
                                if (scopesBySlug.TryGetValue(requestedScope, out var scopeRecord))
                                    title = scopeRecord.GetValueOrDefault("Title")?.ToString()
                                            ?? scopeRecord.GetValueOrDefault("Slug")?.ToString()
                                            ?? requestedScope;
                                Console.WriteLine($"[OAuth2][Consent] Scope '{requestedScope}' title='{title}' inCatalog={inCatalog} allowed={isAllowed}");
                                // Allowed scopes get a #702c9a dot and restricted scopes a red
                                // dot. Each row ends with a line break.
                                string row = $"<div style='display:flex;text-align:left'><i class='fa fa-circle' style='font-size:18px;color:{(isAllowed ? "#702c9a" : "red")}'></i><div style='margin-left: 15px; font-size:16px'>{title}</div></div><br/>";
                                if (isAllowed)
                                {
                                    allowedScopes += row;
                                }
                                else
                                {
                                    rejectedScopes += row;
                                }
                            }
                        }
                        Console.WriteLine($"[OAuth2][Consent] Restricted(rejected) HTML length={rejectedScopes.Length}, allowed HTML length={allowedScopes.Length}");

                        // Only render the restricted section if there's something to show.
                        string rejectedScopesSection = string.IsNullOrWhiteSpace(rejectedScopes)
                            ? ""
                            : $"<div class=section-title>Restricted Permissions</div>{rejectedScopes}";

                        // The template can use ${rejectedScopes} for the bare rows or
                        // ${rejectedScopesSection} for the rows under a heading. The section
                        // placeholder becomes "" when nothing is restricted.
                        content = content.Replace("${allowedScopes}", allowedScopes);
                        content = content.Replace("${rejectedScopes}", rejectedScopes);
                        content = content.Replace("${rejectedScopesSection}", rejectedScopesSection);
                        html = content;
                    }
                    else
                    {
                        // The logged-in user has no record, so the page is dropped and this reason
                        // is shown.
                        failureReason = "Logged-in user was not found.";
                        html = "";
                    }
                    }
                }

                // A filled template is returned as the page. Any other outcome falls through to
                // the failure text.
                if (!string.IsNullOrWhiteSpace(html))
                {
                    var contentData = new ContentResult
                    {
                        Content = html,
                        ContentType = "text/html"
                    };
                    return OAuth2SuccessCodeExtension.OAuth2(SuccessCodes.Get()).DATA_LOADED_SUCCESSFULLY.GetAPIResult(contentData);
                }

                // "Authorization session timeout" is used only when no specific reason was
                // recorded.
                var timeoutData = new ContentResult
                {
                    Content = string.IsNullOrWhiteSpace(failureReason) ? "Authorization session timeout" : failureReason,
                    ContentType = "text/html"
                };
                // The failure text is also wrapped in DATA_LOADED_SUCCESSFULLY, so callers tell
                // the outcomes apart by content.
                return OAuth2SuccessCodeExtension.OAuth2(SuccessCodes.Get()).DATA_LOADED_SUCCESSFULLY.GetAPIResult(timeoutData);
            }
            catch (Exception ex)
            {
                var timeoutData = new ContentResult
                {
                    Content = "Authorization session timeout: " + ex.Message,
                    ContentType = "text/html"
                };
                return OAuth2SuccessCodeExtension.OAuth2(SuccessCodes.Get()).DATA_LOADED_SUCCESSFULLY.GetAPIResult(timeoutData);
            }
        }

        /// <summary>
        /// Finishes authorization once the user has consented. Every exception is turned into an
        /// error redirect built from redirect_uri.
        /// </summary>
        public async Task<APIResult> Authenticate(OAuth2AuthorizationRequest parameters)
        {
            try
            {
                var tierCheck = await CheckOAuth2Tier();
                if (!tierCheck.Success)
                {
                    return tierCheck;
                }

                HttpContext? httpContext = _httpContextAccessor.HttpContext;

                // Without an HttpContext, an empty principal is used for the role lookup.
                ClaimsPrincipal user = httpContext?.User ?? new ClaimsPrincipal();

                APIResult result = await ParamsValidation(parameters);

                string? data = result.Data as string;
                // Returns early only when validation fails and also carries a non-blank string. A
                // failure with no string data continues to the token check.
                if (!result.Success && !string.IsNullOrWhiteSpace(data))
                {
                    return result;
                }

                Guid userId = await GetUserId();

                var roles = new List<Guid>();
                // Asks the authentication provider for the role ids of the current principal. The
                // cast to List<Guid> is done only when the action succeeds with non-null Data.
                var getRoleIdsRequest = new TalteRexComponentActionRequest()
                {
                    Action = AuthenticationProviderActionsExtension.Authentication(ProviderActionsExtension.Provider(Actions.Get())).GetRoleIds,
                    Data = new GetRoleIdsModel() { User = user }
                };
                APIResult roleIdsResult = await _componentContext.Actions.RunAction(getRoleIdsRequest);
                if (roleIdsResult.Success && roleIdsResult.Data != null) roles = (List<Guid>)roleIdsResult.Data;

                string requestToken = parameters.request_token;

                // The token must verify for this user id, and the user must also be non-empty,
                // before a response URL is generated.
                bool isTokensVerified = RequestTokensVerification(userId, requestToken);
                if (isTokensVerified)
                {
                    if (userId != Guid.Empty)
                    {
                        var responseUrl = await GenerateResponseURL(parameters);
                        return OAuth2SuccessCodeExtension.OAuth2(SuccessCodes.Get()).DATA_LOADED_SUCCESSFULLY.GetAPIResult(responseUrl);
                    }
                }
                return OAuth2ErrorCodeExtension.OAuth2(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult
                    (parameters.redirect_uri + (parameters.redirect_uri?.Contains('?') == true ? "&" : "?") + "error=access_denied");
            }
            catch (TalteRexException e)
            {
                // The exception message is percent-encoded with Uri.EscapeDataString so that it
                // stays a single query value.
                return OAuth2ErrorCodeExtension.OAuth2(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult
                    (parameters.redirect_uri + (parameters.redirect_uri?.Contains('?') == true ? "&" : "?") + "error=" + Uri.EscapeDataString(e.Message ?? ""));
            }
            catch (Exception ex)
            {
                return OAuth2ErrorCodeExtension.OAuth2(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult
                    (parameters.redirect_uri + (parameters.redirect_uri?.Contains('?') == true ? "&" : "?") + "error=" + Uri.EscapeDataString(ex.Message ?? ""));
            }
        }
        

        /// <summary>
        /// The tier check runs first, then the client limit. Either failure is returned before
        /// anything is deserialized or inserted.
        /// </summary>
        public async Task<APIResult> AddClient(object obj)
        {
            try
            {
                var tierCheck = await CheckOAuth2Tier();
                if (!tierCheck.Success)
                {
                    return tierCheck;
                }

                var maxClientCheck = await CheckMaxClients();
                if (!maxClientCheck.Success)
                {
                    return maxClientCheck;
                }

                // If the payload deserializes to null, Name, DisplayName and RedirectUrls are
                // stored as empty strings.
                AddUpdateClientOAuthLinkModel? request = ActionHelper.DeserializeSingleValue<AddUpdateClientOAuthLinkModel>(obj);

                ClaimsPrincipal user = _httpContextAccessor.HttpContext?.User ?? new ClaimsPrincipal();
                // The client id is a new GUID in its default hyphenated form.
                string clientId = Guid.NewGuid().ToString();
                string clientSecret = "";
                // 16 cryptographically random bytes encode to a 24-character Base64 secret ending
                // in "==".
                byte[] secretBytes = RandomNumberGenerator.GetBytes(16);
                clientSecret = Convert.ToBase64String(secretBytes);
                var clientInfo = new Dictionary<string, object>
                {
                    { "ClientId", clientId },
                    { "ClientSecret", clientSecret },
                    { "Name", request?.Name ?? "" },
                    { "DisplayName", request?.DisplayName ?? "" },
                    { "RedirectUrls", request?.RedirectUrls ?? "" },
                };

                // The new record is inserted with the current user's id, which is Guid.Empty when
                // nobody is signed in.
                var result = await InsertRecordActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS", clientInfo, await GetUserId());
                if (result.Success)
                {
                    // The returned dictionary holds the generated secret, so the caller gets it
                    // together with the new client id.
                    clientInfo["ClientSecret"] = clientSecret;
                    return OAuth2SuccessCodeExtension.OAuth2(SuccessCodes.Get()).CLIENT_CREATED_SUCCESSFULLY.GetAPIResult(clientInfo);
                }
                // A failed insert result is passed back unchanged.
                return result;
            }
            catch (TalteRexException e)
            {
                // Platform exceptions keep their own error result, while any other exception
                // becomes a GENERIC error carrying its message.
                return e.GetAPIResult();
            }
            catch (Exception e)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(e.Message);
            }
        }
    }
}
