/*
 * Drives the browser side of the OAuth 2 authorization flow: sign-up and consent requests are
 * redirected to front-end pages, which then call back for page data, consent details and finally
 * the authorization response. Nearly every public entry point first runs CheckOAuth2Tier and
 * returns its result unchanged when it fails. Consent data and Authenticate both depend on a
 * request token tied to the signed-in user id, and both narrow the requested scopes to those
 * GetUserScopes reports for that user. Client records are looked up by ClientId, and their
 * space-separated RedirectUrls decide whether an error or cancel URL may point back to the client.
 * AddClient creates client records with a generated id and secret, and GetScope reads a single
 * scope record by id.
 */
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Linq.Expressions;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.OAuth2;
using TalteRex.Plugin.OAuth2.OAuthLink.Enums;
using TalteRex.Plugin.OAuth2.OAuthLink.Extensions;
using TalteRex.Plugin.OAuth2.OAuthLink.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using AuthenticationProviderActions = TalteRex.Abstractions.Providers.Authentication.AuthenticationProviderActionsExtension;

namespace TalteRex.Plugin.OAuth2.OAuthLink;

public partial class OAuthLinkPlugin : TalteRexPluginBase, IOAuth2ProviderPlugin
{
    #region SignUp
    public async Task<APIResult> SignUp(OAuth2AuthorizationRequest parameters)
    {
        APIResult tierValidationResult = await CheckOAuth2Tier();
        if (!tierValidationResult.Success)
        {
            return tierValidationResult;
        }
        return RedirectToFrontendPage("/oauth/signup");
    }
    #endregion

    #region Consent
    public async Task<APIResult> Consent(OAuth2AuthorizationRequest parameters)
    {
        APIResult tierValidationResult = await CheckOAuth2Tier();
        if (!tierValidationResult.Success)
        {
            return tierValidationResult;
        }
        return RedirectToFrontendPage("/oauth/consent");
    }
    #endregion

    /// <summary>
    /// Answers with a 302 whose Location is the request's base URL plus the page path plus the
    /// original query string, so the front-end page gets the same OAuth parameters. For example,
    /// "/oauth/consent" with query "?client_id=a" becomes base + "/oauth/consent?client_id=a". With
    /// no HttpContext, no headers are set and no query string is appended. The HTML-encoded link in
    /// the body covers clients that show the body instead of following the header.
    /// </summary>
    private APIResult RedirectToFrontendPage(string pagePath)
    {
        HttpContext? httpContext = _httpContextAccessor.HttpContext;
        string targetUrl = GetRequestBaseUrl(httpContext) + pagePath + httpContext?.Request.QueryString.Value;
        if (httpContext is not null)
        {
            httpContext.Response.Headers["Location"] = targetUrl;
            // no-store keeps browsers and proxies from caching a redirect that carries
            // request-specific query parameters.
            httpContext.Response.Headers["Cache-Control"] = "no-store";
        }
        return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(new ContentResult
        {
            StatusCode = 302,
            Content = $"<a href=\"{WebUtility.HtmlEncode(targetUrl)}\">Continue</a>",
            ContentType = "text/html",
        });
    }

    #region Pages
    public async Task<APIResult> GetPageInfo(object? obj)
    {
        APIResult tierValidationResult = await CheckOAuth2Tier();
        if (!tierValidationResult.Success)
        {
            return tierValidationResult;
        }

        // ClientName is empty when no client_id was sent or no client record matches it.
        OAuth2AuthorizationRequest parameters = ActionHelper.DeserializeSingleValue<OAuth2AuthorizationRequest>(obj);
        (string appName, string appLogo) = await this.GetOAuth2FormBrandingAsync(_httpContextAccessor.HttpContext);
        Dictionary<string, object?>? client = await GetClientRecordAsync(parameters?.client_id);
        return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(new Dictionary<string, object?>
        {
            { "AppName", appName },
            { "AppLogo", appLogo },
            { "ClientName", client?.GetValueOrDefault("Name")?.ToString() ?? "" },
        });
    }
    #endregion

    public async Task<APIResult> GetConsent(object? obj)
    {
        APIResult tierValidationResult = await CheckOAuth2Tier();
        if (!tierValidationResult.Success)
        {
            return tierValidationResult;
        }

        // An empty request is used when the payload doesn't deserialize, so the later field reads
        // don't hit null and fall through to the checks below.
        OAuth2AuthorizationRequest parameters = ActionHelper.DeserializeSingleValue<OAuth2AuthorizationRequest>(obj) ?? new OAuth2AuthorizationRequest();

        Guid userId = await GetUserId();
        if (userId == Guid.Empty)
        {
            return OAuthLinkPluginErrorCodeExtension.OAuthLink(ErrorCodes.Get()).CONSENT_SIGN_IN_REQUIRED.GetAPIResult();
        }

        // The request token must verify against this user's id, so a token issued for another user
        // or one that has expired ends the consent step here.
        if (!RequestTokensVerification(userId, parameters.request_token))
        {
            return OAuthLinkPluginErrorCodeExtension.OAuthLink(ErrorCodes.Get()).CONSENT_REQUEST_EXPIRED.GetAPIResult();
        }

        APIResult userRowsResult = await GetUserRowsResult(userId);
        List<Dictionary<string, object?>>? userRows = userRowsResult.Data as List<Dictionary<string, object?>>;
        if (userRows is null || userRows.Count == 0)
        {
            return OAuthLinkPluginErrorCodeExtension.OAuthLink(ErrorCodes.Get()).CONSENT_SIGN_IN_REQUIRED.GetAPIResult();
        }

        (string appName, string appLogo) = await this.GetOAuth2FormBrandingAsync(_httpContextAccessor.HttpContext);
        Dictionary<string, object?>? client = await GetClientRecordAsync(parameters.client_id);

        // RedirectUrls is stored as one space-separated string; the same parsing is repeated in
        // GetErrorRedirectUrlAsync.
        List<string> redirectUrlsList = (client?.GetValueOrDefault("RedirectUrls")?.ToString() ?? "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .ToList<string>();
        string cancelUrl = "";
        if (IsRedirectUriAllowed(parameters.redirect_uri, redirectUrlsList))
        {
            cancelUrl = parameters.redirect_uri + (parameters.redirect_uri.Contains('?', StringComparison.Ordinal) ? "&" : "?")
                + "error=access_denied"
                + (string.IsNullOrWhiteSpace(parameters.state) ? "" : "&state=" + Uri.EscapeDataString(parameters.state));
        }

        (List<Dictionary<string, object?>> allowed, List<Dictionary<string, object?>> restricted) = await GetConsentScopesAsync(parameters.scope);

        string rawClientName = client?.GetValueOrDefault("Name")?.ToString() ?? "";
        bool isDynamicClient = IsDynamicClientName(rawClientName);
        string redirectHost = !string.IsNullOrEmpty(cancelUrl) && Uri.TryCreate(parameters.redirect_uri, UriKind.Absolute, out Uri? parsedUri)
            ? (parsedUri.IsDefaultPort ? parsedUri.Host : $"{parsedUri.Host}:{parsedUri.Port}")
            : "";
        return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(new Dictionary<string, object?>
        {
            { "AppName", appName },
            { "AppLogo", appLogo },
            { "ClientName", !isDynamicClient ? rawClientName : (client?.GetValueOrDefault("DisplayName")?.ToString() ?? "") },
            { "IsDynamicClient", isDynamicClient },
            { "RedirectHost", redirectHost },
            { "ClientDescription", client?.GetValueOrDefault("Description")?.ToString() ?? "" },
            { "Email", userRows[0].GetValueOrDefault("Email")?.ToString() ?? "" },
            { "AllowedScopes", allowed },
            { "RestrictedScopes", restricted },
            { "CancelUrl", cancelUrl },
        });
    }

    /// <summary>
    /// Splits the requested scopes into those the user may grant and those they may not. Requested
    /// slugs are lowercased and deduplicated, with "openid" removed, and each one is enriched from
    /// the scope registry. Only allowed entries get an Actions list. Example: request "openid
    /// Profile files.write" with user scopes "profile" gives allowed [profile] and restricted
    /// [files.write]. A slug missing from the registry uses itself as Title and has an empty
    /// Description and Actions.
    /// </summary>
    private async Task<(List<Dictionary<string, object?>> Allowed, List<Dictionary<string, object?>> Restricted)> GetConsentScopesAsync(string? scopeParam)
    {
        List<Dictionary<string, object?>> allowed = new();
        List<Dictionary<string, object?>> restricted = new();

        string decodedScopeParam = DecodeScopeParam(scopeParam);
        string? allowedScopes = (await GetUserScopes(decodedScopeParam)).Data as string;
        List<string> allowedScopesList = (allowedScopes ?? "").ToLower().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList<string>();
        List<string> requestedScopesList = (decodedScopeParam ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim().ToLower())
            .Where(s => !string.IsNullOrWhiteSpace(s) && s != "openid")
            .Distinct()
            .ToList();

        APIResult registryResult = await this.GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_SCOPES", null);
        // If reading the registry fails, every scope is still sorted; it just carries no registry
        // title or description.
        List<Dictionary<string, object?>> scopeRegistryRows = registryResult.Success
            ? (registryResult.Data as List<Dictionary<string, object?>>) ?? new List<Dictionary<string, object?>>()
            : new List<Dictionary<string, object?>>();
        // Registry slugs are trimmed and lowercased to match the normalized requested slugs; when
        // several rows share a slug, the first one wins.
        Dictionary<string, Dictionary<string, object?>> scopeRegistryBySlug = scopeRegistryRows
            .Where(s => !string.IsNullOrWhiteSpace(s.GetValueOrDefault("Slug")?.ToString()))
            .GroupBy(s => s["Slug"]!.ToString()!.Trim().ToLower())
            .ToDictionary(g => g.Key, g => g.First());

        foreach (string scopeSlug in requestedScopesList)
        {
            scopeRegistryBySlug.TryGetValue(scopeSlug, out Dictionary<string, object?>? scope);
            Dictionary<string, object?> entry = new()
            {
                { "Slug", scopeSlug },
                { "Title", scope?.GetValueOrDefault("Title")?.ToString() ?? scopeSlug },
                { "Description", scope?.GetValueOrDefault("Description")?.ToString() ?? "" },
            };
            if (allowedScopesList.Contains(scopeSlug))
            {
                entry["Actions"] = scope is not null ? ScopeActionsOf(scope) : new List<string>();
                allowed.Add(entry);
            }
            else
            {
                restricted.Add(entry);
            }
        }

        return (allowed, restricted);
    }

    /// <summary>
    /// Returns the first client whose ClientId equals the given id, compared case-insensitively, or
    /// null for a blank id or no match.
    /// </summary>
    private async Task<Dictionary<string, object?>?> GetClientRecordAsync(string? clientId)
    {
        if (string.IsNullOrWhiteSpace(clientId))
        {
            return null;
        }
        List<DatabaseQuerySearchItem> searchItems = new()
        {
            new() { Name = "ClientId", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = clientId },
        };
        APIResult result = await this.GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS", searchItems);
        return (result.Data as List<Dictionary<string, object?>>)?.FirstOrDefault();
    }

    #region AuthorizationCode Flow: Authenticate
    /// <summary>
    /// Steps run in a fixed order: tier check, applying the consent selection, parameter
    /// validation, scope narrowing, request-token verification, then organization resolution and
    /// the response URL. Any exception is turned into an error redirect through
    /// GetErrorRedirectUrlAsync.
    /// </summary>
    public async Task<APIResult> Authenticate(OAuth2AuthorizationRequest parameters)
    {
        try
        {
            APIResult tierValidationResult = await CheckOAuth2Tier();
            if (!tierValidationResult.Success)
            {
                return tierValidationResult;
            }

            var user = _httpContextAccessor.HttpContext?.User ?? new ClaimsPrincipal();

            Guid userId = await GetUserId();
            // Runs before parameter validation; any error it returns ends the request. The action
            // selection is later passed to GenerateResponseURL.
            var (selectionError, actionSelection) = await ApplyConsentSelectionAsync(parameters, userId);
            if (selectionError is not null)
            {
                return selectionError;
            }

            APIResult paramsValidationResult = await ParamsValidation(parameters);
            // Only the exact PARAMS_ARE_VALID code lets the flow continue; any other result is
            // returned as is.
            if (!IsParamsValid(paramsValidationResult))
            {
                return paramsValidationResult;
            }

            // The user id is read again here, and this value is the one used for scope narrowing
            // and the token check.
            userId = await GetUserId();
            if (userId != Guid.Empty)
            {
                // Scope narrowing keeps the requested order and matches case-insensitively. For
                // example, a request of "profile email admin" with allowed "profile email"
                // rewrites scope to "profile email". If no requested scope survives, the result is
                // invalid_scope.
                HashSet<string> allowedSet = ((await GetUserScopes(parameters.scope)).Data as string ?? "")
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
                List<string> grantedScopes = DecodeScopeParam(parameters.scope)
                    .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Where(allowedSet.Contains)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (grantedScopes.Count == 0)
                {
                    return OAuth2ErrorCodeExtension.OAuth2(ErrorCodes.Get()).PARAMS_NOT_VALID.GetAPIResult(
                        OAuth2Error.QueryError(parameters, "invalid_scope", "None of the requested scopes may be granted by this user"));
                }

                parameters.scope = string.Join(" ", grantedScopes);
            }

            TalteRexComponentActionRequest? rolesActionRequest = new()
            {
                Action = AuthenticationProviderActions.Authentication(ProviderActionsExtension.Provider(Actions.Get())).GetRoleIds,
                Data = new GetRoleIdsModel
                {
                    User = user
                }
            };
            var result = await _componentContext.Actions.RunAction(rolesActionRequest, null);
            _ = result.Success && result.Data is not null ? (List<Guid>)result.Data : null;

            var request_token = parameters.request_token;

            // Check if request token is valid
            if (RequestTokensVerification(userId, request_token) && userId != Guid.Empty)
            {
                // When the first item is non-null, it is returned as the result in place of a
                // response URL.
                var returnUrlValidationResult = await ResolveConsentOrganizationAsync(parameters);
                string? returnUrlId = returnUrlValidationResult.Item1;
                Guid? organizationId = returnUrlValidationResult.Item2;

                if (returnUrlId is not null)
                {
                    return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(data: returnUrlId);
                }

                string responseUrl = await GenerateResponseURL(parameters, organizationId, actionSelection);
                return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(data: responseUrl);
            }

            // Reached when the request token fails verification or no user is signed in.
            return OAuth2ErrorCodeExtension.OAuth2(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult(await GetErrorRedirectUrlAsync(parameters, "access_denied"));
        }
        catch (TalteRexException e)
        {
            return OAuth2ErrorCodeExtension.OAuth2(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult(await GetErrorRedirectUrlAsync(parameters, e.Message));
        }
        catch (Exception e)
        {
            return OAuth2ErrorCodeExtension.OAuth2(ErrorCodes.Get()).DATA_NOT_VALID.GetAPIResult(await GetErrorRedirectUrlAsync(parameters, e.Message));
        }
    }

    private async Task<string> GetErrorRedirectUrlAsync(OAuth2AuthorizationRequest parameters, string error)
    {
        string errorQuery = "error=" + Uri.EscapeDataString(error ?? "");
        try
        {
            Dictionary<string, object?>? client = await GetClientRecordAsync(parameters?.client_id);
            List<string> redirectUrlsList = (client?.GetValueOrDefault("RedirectUrls")?.ToString() ?? "")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .ToList<string>();
            if (parameters is not null && !string.IsNullOrEmpty(parameters.redirect_uri)
                && IsRedirectUriAllowed(parameters.redirect_uri, redirectUrlsList))
            {
                return parameters.redirect_uri + (parameters.redirect_uri.Contains('?', StringComparison.Ordinal) ? "&" : "?") + errorQuery
                    + (string.IsNullOrWhiteSpace(parameters.state) ? "" : "&state=" + Uri.EscapeDataString(parameters.state));
            }
        }
        catch (Exception)
        {
        }
        return "?" + errorQuery;
    }
    #endregion

    #region Client Management
    /// <summary>
    /// Creates a client only after both the tier check and the maximum-client check pass. The
    /// client id is a new GUID. The secret is 16 random bytes in Base64, which is 24 characters
    /// ending in "==".
    /// </summary>
    public async Task<APIResult> AddClient(object? obj)
    {
        try
        {
            APIResult tierValidationResult = await CheckOAuth2Tier();
            if (!tierValidationResult.Success)
            {
                return tierValidationResult;
            }

            APIResult clientLimitResult = await CheckMaxClients();
            if (!clientLimitResult.Success)
            {
                return clientLimitResult;
            }

            AddUpdateClientOAuthLinkModel model = ActionHelper.DeserializeSingleValue<AddUpdateClientOAuthLinkModel>(obj);
            string clientId = Guid.NewGuid().ToString();
            string clientSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            Dictionary<string, object?> clientInfo = new()
            {
                { "ClientId", clientId },
                { "ClientSecret", clientSecret },
                { "Name", model?.Name ?? "" },
                { "DisplayName", model?.DisplayName ?? "" },
                { "RedirectUrls", model?.RedirectUrls ?? "" },
            };
            Guid userId = await GetUserId();
            // The record is owned by the calling user's id; a failed insert result is returned to
            // the caller unchanged.
            APIResult insertResult = await this.InsertRecordActionResult("OBROVIK_PROVIDER_OAUTH2_CLIENTS", clientInfo, userId);

            if (insertResult.Success)
            {
                // The generated secret goes back in the success response, so the caller receives
                // it together with the new client id.
                clientInfo["ClientSecret"] = clientSecret;
                return SuccessCodes.Get().OAuth2().CLIENT_CREATED_SUCCESSFULLY.GetAPIResult(data: clientInfo);
            }
            return insertResult;
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (Exception e)
        {
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(e.Message);
        }
    }
    #endregion

    /// <summary>
    /// A null result or a null ErrorCode never counts as valid, because the ordinal comparison with
    /// the success code fails.
    /// </summary>
    private static bool IsParamsValid(APIResult result)
    {
        return string.Equals(result?.ErrorCode, SuccessCodes.Get().OAuth2().PARAMS_ARE_VALID.Code, StringComparison.Ordinal);
    }

    #region Helper Methods
    /// <summary>
    /// Each character is drawn independently and uniformly from the 62 letters and digits with a
    /// cryptographic generator; for example, the default length of 8 gives 62^8 possible strings.
    /// </summary>
    private static string GenerateRandomString(int length = 8)
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        char[] stringChars = new char[length];
        for (int i = 0; i < stringChars.Length; i++)
        {
            stringChars[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
        }

        return new String(stringChars);
    }
    #endregion

    public async Task<APIResult> GetScope(object? obj)
    {
        APIResult tierValidationResult = await CheckOAuth2Tier();
        if (!tierValidationResult.Success)
        {
            return tierValidationResult;
        }
        // A missing or undeserializable payload gives Guid.Empty as the id, and the database
        // action is still run with it.
        Guid id = ActionHelper.DeserializeSingleValue<GetScopeOAuthLinkModel>(obj)?.Id ?? Guid.Empty;
        var actionRequest = new TalteRexComponentActionRequest()
        {
            Action = DatabaseProviderActionsExtension.Database(ProviderActionsExtension.Provider(Actions.Get())).GetRecordById,
            Data = new GetRecordByIdModel
            {
                Collection = "OBROVIK_PROVIDER_OAUTH2_SCOPES",
                Id = id
            }
        };
        // The database provider's result is passed through unchanged, whether it succeeds or
        // fails.
        return await this._componentContext.Actions.RunAction(actionRequest, null);
    }
}
