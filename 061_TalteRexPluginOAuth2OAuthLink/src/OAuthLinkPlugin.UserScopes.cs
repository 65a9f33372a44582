/*
 * Resolves who is logging out and which session to drop, deletes OAuth2 session rows, decides
 * which organization a consent may bind to, and turns an authorization request into the redirect
 * sent back to the client. Building the redirect filters the requested scopes against the scope
 * catalog and the current user's allowed actions. It then stores a grant record in the distributed
 * cache under a fresh code and appends the code, an access token or an ID token to the echoed
 * request parameters. Scope filtering relies on the same component-scope parsing and batch
 * permission lookup used to validate wildcard and multi-action scopes.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.LayeredCache;
using TalteRex.Abstractions.Providers.OAuth2;
using TalteRex.Plugin.OAuth2.OAuthLink.Helpers;
using TalteRex.Plugin.OAuth2.OAuthLink.Models;
namespace TalteRex.Plugin.OAuth2.OAuthLink;

public partial class OAuthLinkPlugin : TalteRexPluginBase, IOAuth2ProviderPlugin
{
    /// <summary>
    /// Tokens carry <c>sid</c> when a session row was created. Legacy JWTs omit it.
    /// </summary>
    private async Task<(Guid userId, Guid sid)> ResolveLogoutContext(Microsoft.AspNetCore.Http.HttpContext httpContext)
    {
        // The signed-in user from GetUserId takes priority; a user id read from a token only fills
        // in when this is empty.
        Guid userId = await GetUserId();
        string? auth = httpContext?.Request.Headers.Authorization.FirstOrDefault();

        // The Authorization header is checked before any cookie, so a sid found in a bearer token
        // wins over the cookies.
        if (!string.IsNullOrWhiteSpace(auth) && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            // The range slice drops the seven-character prefix matched case-insensitively above;
            // Trim removes extra spaces before the JWT check. A token whose signature does not
            // verify is ignored.
            string token = auth["Bearer ".Length..].Trim();
            if (OAuth2JWTHelper.LooksLikeJwt(token) && OAuth2JWTHelper.IsJWTValid(token, _componentContext))
            {
                Guid tokenUserId = OAuth2JWTHelper.GetUserIdFromToken(token);
                if (userId == Guid.Empty && tokenUserId != Guid.Empty)
                {
                    userId = tokenUserId;
                }

                // A header JWT without a sid does not end the search: control falls through to the
                // cookies, keeping any user id already learned.
                Guid tokenSid = OAuth2JWTHelper.GetSidFromToken(token);
                if (tokenSid != Guid.Empty)
                {
                    return (userId, tokenSid);
                }
            }
        }

        // Without a cookie collection there is nowhere else to look, so the caller gets an empty
        // sid.
        if (httpContext?.Request.Cookies == null)
        {
            return (userId, Guid.Empty);
        }

        // Order matters: the OAuth2 access token cookie is tried before the auth cookie, and the
        // first one that carries a sid is returned.
        string[] cookieNames =
        [
            TalteRexCookie.AccessToken.ToString(),
            TalteRexCookie.RefreshToken.ToString(),
        ];

        foreach (string cookieName in cookieNames)
        {
            // Missing, blank or non-JWT cookie values are skipped rather than treated as errors.
            if (!httpContext.Request.Cookies.TryGetValue(cookieName, out string? cookieToken)
                || string.IsNullOrWhiteSpace(cookieToken)
                || !OAuth2JWTHelper.LooksLikeJwt(cookieToken))
            {
                continue;
            }

            Guid tokenUserId = OAuth2JWTHelper.GetUserIdFromToken(cookieToken);
            if (userId == Guid.Empty && tokenUserId != Guid.Empty)
            {
                userId = tokenUserId;
            }

            Guid tokenSid = OAuth2JWTHelper.GetSidFromToken(cookieToken);
            if (tokenSid != Guid.Empty)
            {
                return (userId, tokenSid);
            }
        }

        // An empty sid here means no examined token carried one; the user id may also still be
        // empty if no source supplied it.
        return (userId, Guid.Empty);
    }

    /// <summary>
    /// Removes an OAuth session row. When <paramref name="userId"/> is non-empty the delete is
    /// scoped to that user so a forged <c>sid</c> claim cannot remove someone else's session.
    /// </summary>
    private async Task RevokeOAuthSession(Guid sid, Guid userId = default)
    {
        List<DatabaseQuerySearchItem> conditions =
        [
            new DatabaseQuerySearchItem
            {
                Name = "SessionId",
                CaseSensitive = false,
                Condition = AttributeCondition.Equal,
                Value = sid,
            },
        ];

        if (userId != Guid.Empty)
        {
            conditions.Add(new DatabaseQuerySearchItem
            {
                Name = "User",
                CaseSensitive = false,
                Condition = AttributeCondition.Equal,
                Value = userId,
            });
        }

        await DeleteRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_SESSIONS", conditions, null!);
    }

    /// <summary>
    /// Revokes every OAuth2 session belonging to <paramref name="userId"/>.
    /// </summary>
    private async Task RevokeAllUserSessions(Guid userId)
    {
        // Only the User condition is set, so every session row of that user matches, whatever its
        // sid.
        List<DatabaseQuerySearchItem> conditions =
        [
            new DatabaseQuerySearchItem
            {
                Name = "User",
                CaseSensitive = false,
                Condition = AttributeCondition.Equal,
                Value = userId,
            },
        ];

        await DeleteRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_SESSIONS", conditions, null!);
    }

    /// <summary>
    /// Callers read the pair as follows: a non-null error is a URL to redirect to; (null, null)
    /// means continue without an organization; (null, id) means bind the grant to that
    /// organization.
    /// </summary>
    private async Task<(string? error, Guid? organizationId)> ResolveConsentOrganizationAsync(
        OAuth2AuthorizationRequest parameters)
    {
        // consentAgain rebuilds the authorize URL from the original parameters so the user can
        // choose again; refused appends error=access_denied to redirect_uri, e.g. "/cb" becomes
        // "/cb?error=access_denied".
        string consentAgain = "/OAuth2/Authorize" + GenerateQueryUrl(parameters);
        string refused = AppendQuery(parameters.redirect_uri ?? "", "error", "access_denied");

        APIResult orgResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = "OBROVIK_PROVIDER_AUTHENTICATION_GET_ACTIVE_ORGANIZATION",
            Data = new { },
        });

        if (!orgResult.Success)
        {
            // A missing organization is not a refusal: the grant proceeds without one.
            if (string.Equals(orgResult.ErrorCode, "ORGANIZATION_REQUIRED", StringComparison.OrdinalIgnoreCase))
            {
                return (null, null);
            }

            // Any other failure to read the active organization refuses the grant.
            Console.WriteLine(
                $"[OAuth2][Authenticate] open organization not available: {orgResult.ErrorCode} {orgResult.Message}");
            return (refused, null);
        }

        Guid organizationId = Guid.Empty;
        bool openedAsAdministrator = false;
        if (orgResult.Data != null)
        {
            // The result data has no known type here, so it is serialized to a JsonElement and
            // read by name; Id must be a JSON string that parses as a Guid, otherwise it stays
            // empty.
            JsonElement data = JsonSerializer.SerializeToElement(orgResult.Data);
            if (data.TryGetProperty("Id", out JsonElement idEl) && idEl.ValueKind == JsonValueKind.String)
            {
                Guid.TryParse(idEl.GetString(), out organizationId);
            }

            // Only a literal JSON true counts; an absent property or any other value means false.
            openedAsAdministrator = data.TryGetProperty("OpenedAsAdministrator", out JsonElement adminEl)
                && adminEl.ValueKind == JsonValueKind.True;
        }

        if (organizationId == Guid.Empty)
        {
            return (null, null);
        }

        // An optional organization query value must equal the active organization; an unparsable
        // value such as "abc", or a different Guid, sends the user back to consent.
        string? organizationQuery = _httpContextAccessor.HttpContext?.Request.Query["organization"].ToString();
        if (!string.IsNullOrWhiteSpace(organizationQuery))
        {
            if (!Guid.TryParse(organizationQuery, out Guid requestedOrg) || requestedOrg != organizationId)
            {
                return (consentAgain, null);
            }
        }

        // This check runs after the query match, so an organization opened as administrator is
        // refused even when the query value matches.
        if (openedAsAdministrator)
        {
            return (refused, null);
        }

        return (null, organizationId);
    }

    /// <summary>
    /// Builds the redirect URL. Pass <paramref name="organizationId"/> after the user has chosen
    /// which organization this OAuth grant should represent.
    /// </summary>
    private async Task<string> GenerateResponseURL(
        OAuth2AuthorizationRequest parameters,
        Guid? organizationId,
        string actionSelection = "")
    {
        // The code is created and used as the cache key even when response_type asks only for
        // tokens.
        string OAuthLinkCode = GenerateCode(64);
        Guid userId = await GetUserId();

        // Only the scopes GetUserScopes allows are granted; if its data is not a string,
        // allowedScopes is null.
        APIResult scopesResult = await GetUserScopes(parameters.scope);
        string? allowedScopes = scopesResult.Data as string;

        OAuthLinkCodeConfig oAuth2CodeConfig = new()
        {
            ClientID = parameters.client_id,
            UserID = userId,
            ResponseType = parameters.response_type,
            Scopes = allowedScopes,
            AccessType = parameters.access_type ?? "",
            CodeChallenge = parameters.code_challenge,
            CodeChallengeMethod = parameters.code_challenge_method,
            RedirectUri = parameters.redirect_uri,
            OrganizationId = organizationId,
            ActionSelection = actionSelection,
        };

        // Whoever redeems the code must look up this record within ten minutes; the record is
        // global and distributed, so any node can find it.
        await _componentContext.Cache.SetAsync(OAuthLinkCode, oAuth2CodeConfig, CacheProfile.Standard, CacheScope.Global, TimeSpan.FromMinutes(10));

        string responseUrl = parameters.redirect_uri;
        // Starting from redirect_uri means redirect_uri itself is not appended again; client_id,
        // scope, response_type, state and PKCE values follow in that order, e.g.
        // "/cb?client_id=c1&response_type=code&state=s".
        responseUrl = GenerateQueryUrl(parameters, responseUrl);
        // The code test lowercases response_type, but the token and id_token tests are
        // case-sensitive; the token test matches only a whole space-separated "token" value.
        if (parameters.response_type.ToLower().Contains("code"))
        {
            // Once any parameter has been echoed the URL already holds '?', so '&' is used; the
            // code is URL-encoded, while the token values below are appended as they are.
            responseUrl = responseUrl + (responseUrl.Contains('?') ? "&" : "?") + "code=" + System.Net.WebUtility.UrlEncode(OAuthLinkCode);
        }
        if (parameters.response_type.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains("token"))
        {
            // The access token is stamped with the id of the session issued for this grant.
            Guid sid = await IssueAccessTokenSession(userId, parameters.client_id, allowedScopes);
            // Token scopes come from TokenScopesAsync over the filtered scopes and the action
            // selection, and the organization chosen at consent is embedded in the token.
            string Token = OAuth2JWTHelper.GenerateAccessToken(userId, await TokenScopesAsync(allowedScopes, actionSelection), sid, _componentContext, organizationId);
            responseUrl = responseUrl + (responseUrl.Contains('?') ? "&" : "?") + "access_token=" + Token;
        }
        if (parameters.response_type.Contains("id_token"))
        {
            // The ID token is built from the same filtered scope string as the access token.
            string idToken = await GenerateIDToken(userId, parameters.client_id, allowedScopes, _componentContext);
            responseUrl = responseUrl + (responseUrl.Contains('?') ? "&" : "?") + "id_token=" + idToken;
        }
        return responseUrl;
    }

    /// <summary>
    /// The result always reports success; its data is a space-separated string of allowed slugs, or
    /// an empty string when nothing is allowed.
    /// </summary>
    public async Task<APIResult> GetUserScopes(string requestedScopes)
    {
        string allowedScopes = "";
        string decodedRequested = DecodeScopeParam(requestedScopes);
        Console.WriteLine($"[OAuth2][GetUserScopes] START requestedScopes='{requestedScopes}' decoded='{decodedRequested}'");
        // An empty request returns at once without loading the catalog.
        if (string.IsNullOrWhiteSpace(decodedRequested))
        {
            Console.WriteLine("[OAuth2][GetUserScopes] Empty request → returning empty allowed list");
            return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(allowedScopes);
        }

        APIResult scopesResult = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_SCOPES", null, null);
        // Without a non-empty catalog list no scope can match, so the allowed string stays empty
        // and every requested scope is denied.
        bool hasScopesCatalog = scopesResult.Success && (scopesResult.Data as List<Dictionary<string, object>>)?.Count > 0;

        if (hasScopesCatalog)
        {
            List<Dictionary<string, object>>? allowedScopesData = scopesResult.Data as List<Dictionary<string, object>>;
            // Requested scopes are lowercased and split on spaces; "openid  Docs:*" becomes
            // ["openid", "docs:*"].
            List<string> requestedScopesList = [.. decodedRequested.ToLower().Split(' ', StringSplitOptions.RemoveEmptyEntries)];
            Console.WriteLine($"[OAuth2][GetUserScopes] Parsed requested=[{string.Join(" | ", requestedScopesList)}], catalogCount={allowedScopesData?.Count ?? 0}");

            // Rows are matched by lowercased Slug; Distinct compares dictionary references, so it
            // only drops the same row object seen twice.
            List<Dictionary<string, object>> requestedScopesData = [.. allowedScopesData!
                .Where(scope => scope.ContainsKey("Slug")
                    && requestedScopesList.Contains(scope["Slug"]?.ToString()?.ToLower() ?? ""))
                .Distinct()];
            Console.WriteLine($"[OAuth2][GetUserScopes] Matched catalog scopes={requestedScopesData?.Count ?? 0}: [{string.Join(" | ", requestedScopesData?.Select(s => s["Slug"]?.ToString()) ?? [])}]");

            // Requested names without a catalog row are only logged; they never reach the allowed
            // list.
            List<string> notInCatalog = requestedScopesList.Where(r => requestedScopesData?.Any(s => string.Equals(s["Slug"]?.ToString(), r, StringComparison.OrdinalIgnoreCase)) != true).ToList();
            if (notInCatalog.Count > 0)
            {
                Console.WriteLine($"[OAuth2][GetUserScopes] NOT IN CATALOG (will stay restricted): [{string.Join(" | ", notInCatalog)}]");
            }

            if ((requestedScopesData?.Count ?? 0) > 0)
            {
                // A ConcurrentBag is needed because the per-scope checks below run concurrently;
                // the joined result follows bag order, not request order.
                ConcurrentBag<string> allowedScopesList = new();
                List<TalteRexComponentAction> allActions = _componentContext.GetAllActions() ?? [];
                Console.WriteLine($"[OAuth2][GetUserScopes] actionsCatalog={allActions.Count}");

                await Task.WhenAll(requestedScopesData!.Select(async scope =>
                {
                    string scopeSlug = scope["Slug"]?.ToString()?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(scopeSlug))
                    {
                        Console.WriteLine("[OAuth2][GetUserScopes] Skip scope with empty Slug");
                        return;
                    }

                    // A catalog row that lists actions is allowed only when its slug has
                    // resource:action form and every listed action is in the user's allowed set.
                    List<string> actionNames = ActionListOf(scope);
                    if (actionNames.Count > 0)
                    {
                        bool multiActionAllowed = TryParseComponentScope(scopeSlug, out string scopeComponent, out _)
                            && await AreActionsAllowedAsync(scopeComponent, actionNames);
                        Console.WriteLine($"[OAuth2][GetUserScopes] {(multiActionAllowed ? "ALLOW" : "DENY")} '{scopeSlug}' (multi-action, {actionNames.Count} actions)");
                        if (multiActionAllowed)
                        {
                            allowedScopesList.Add(scopeSlug);
                        }
                        // Returning here keeps a multi-action scope from also going through the
                        // single-action checks below.
                        return;
                    }

                    // Slugs not shaped resource:action, or whose action part names no known
                    // action, or wildcards over a component with no protected actions, count as
                    // simple scopes and are always allowed; "openid" and "docs:unknown" both pass.
                    bool isComponentActionScope = IsComponentActionScope(scopeSlug, allActions);

                    if (!isComponentActionScope)
                    {
                        Console.WriteLine($"[OAuth2][GetUserScopes] ALLOW '{scopeSlug}' (simple scope, no PBAC)");
                        allowedScopesList.Add(scopeSlug);
                        return;
                    }

                    Console.WriteLine($"[OAuth2][GetUserScopes] Evaluating scope='{scopeSlug}' via component-action PBAC");
                    bool isAllowed = await IsComponentScopeAuthorized(scopeSlug, allActions);
                    if (isAllowed)
                    {
                        Console.WriteLine($"[OAuth2][GetUserScopes] ALLOW '{scopeSlug}' (PBAC IsAuthorized)");
                        allowedScopesList.Add(scopeSlug);
                    }
                    else
                    {
                        Console.WriteLine($"[OAuth2][GetUserScopes] DENY '{scopeSlug}' (PBAC IsAuthorized=false)");
                    }
                }));

                // An empty bag leaves allowedScopes as "", so the caller receives an empty scope
                // string rather than null.
                if (!allowedScopesList.IsEmpty)
                {
                    allowedScopes = string.Join(" ", allowedScopesList);
                }
            }
        }
        else
        {
            Console.WriteLine($"[OAuth2][GetUserScopes] Scopes catalog load failed or empty. Success={scopesResult.Success}");
        }

        Console.WriteLine($"[OAuth2][GetUserScopes] END allowedScopes='{allowedScopes}'");
        return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(allowedScopes);
    }

    private bool IsComponentActionScope(string scopeName, List<TalteRexComponentAction> allActions)
    {
        if (!TryParseComponentScope(scopeName, out string componentCode, out string actionOrWildcard))
        {
            return false;
        }

        // A wildcard is only a permission-checked scope when the component has at least one
        // non-public action.
        if (actionOrWildcard == "*")
        {
            return GetComponentPolicyActions(componentCode).Count > 0;
        }

        // Action names are compared case-insensitively across all components; the component part
        // of the slug plays no part here.
        return allActions.Any(a => string.Equals(a.Name, actionOrWildcard, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns true when this scope should be included in the token/consent.
    /// For resource:* it batch-checks the component's protected policy actions; for resource:action
    /// it checks that single action.
    /// </summary>
    private async Task<bool> IsComponentScopeAuthorized(string scopeName, List<TalteRexComponentAction> allActions)
    {
        if (!TryParseComponentScope(scopeName, out string componentCode, out string actionOrWildcard))
        {
            Console.WriteLine($"[OAuth2][GetUserScopes] PBAC skip '{scopeName}' — not resource:action format");
            return false;
        }

        if (actionOrWildcard == "*")
        {
            // For a component whose actions are Read (protected) and List (public), "docs:*"
            // requires only Read to be allowed.
            List<string> requiredActions = GetComponentPolicyActions(componentCode);
            if (requiredActions.Count == 0)
            {
                return false;
            }

            bool allAllowed = await AreActionsAllowedAsync(componentCode, requiredActions);
            Console.WriteLine($"[OAuth2][GetUserScopes] PBAC wildcard '{scopeName}' actions={requiredActions.Count} allowed={allAllowed}");
            return allAllowed;
        }

        TalteRexComponentAction? targetAction = allActions.FirstOrDefault(a => string.Equals(a.Name, actionOrWildcard, StringComparison.OrdinalIgnoreCase));
        // An action marked public is denied here, so a resource:action scope naming a public
        // action is never granted.
        if (targetAction == null || targetAction.IsPublic)
        {
            Console.WriteLine($"[OAuth2][GetUserScopes] PBAC DENY '{scopeName}' — action not found or public");
            return false;
        }

        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Authorization().IsActionAllowed,
            Data = new IsActionAllowedModel
            {
                ComponentCode = componentCode,
                ActionName = targetAction.Name,
            },
        });

        Console.WriteLine($"[OAuth2][GetUserScopes] PBAC IsActionAllowed {componentCode}/{targetAction.Name} Success={result.Success} ErrorCode='{result.ErrorCode}'");
        // The single-action decision is exactly the success flag of the authorization provider's
        // IsActionAllowed call.
        return result.Success;
    }

    private async Task<bool> AreActionsAllowedAsync(IEnumerable<string> actionNames)
    {
        return await AreActionsAllowedAsync(null, actionNames);
    }

    private async Task<bool> AreActionsAllowedAsync(string? componentCode, IEnumerable<string> actionNames)
    {
        APIResult batch = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = TalteRex.Abstractions.Core.Actions.Get().Provider().Authorization().GetAllowedActions,
            Data = new { },
        });

        // A failed call or unexpected data shape gives an empty map, which denies any non-empty
        // action list; an empty action list is always allowed, because All on an empty sequence is
        // true.
        Dictionary<string, List<string>> allowedByComponent = batch.Success
            ? batch.Data as Dictionary<string, List<string>> ?? new Dictionary<string, List<string>>()
            : new Dictionary<string, List<string>>();

        // A "*" key grants every action, so no names are compared.
        if (allowedByComponent.ContainsKey("*"))
        {
            return true;
        }

        // When a component code is given, only names allowed in that component count; otherwise
        // names from all components are merged.
        HashSet<string> allowedNames = allowedByComponent
            .Where(entry => componentCode == null || string.Equals(entry.Key, componentCode, StringComparison.OrdinalIgnoreCase))
            .SelectMany(entry => entry.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return actionNames.All(allowedNames.Contains);
    }

    private static bool TryParseComponentScope(string scopeName, out string componentCode, out string actionOrWildcard)
    {
        componentCode = "";
        actionOrWildcard = "";
        // Only the first colon splits: "docs:read" gives "docs" and "read", "a:b:c" gives "a" and
        // "b:c", while ":read" and "docs:" are rejected.
        int separator = scopeName.IndexOf(':');
        if (separator <= 0 || separator >= scopeName.Length - 1)
        {
            return false;
        }

        componentCode = scopeName[..separator].Trim();
        actionOrWildcard = scopeName[(separator + 1)..].Trim();
        // Trimming can still empty a part, as with " :x", which is rejected here.
        return componentCode.Length > 0 && actionOrWildcard.Length > 0;
    }

    private List<string> GetComponentPolicyActions(string componentCode)
    {
        // Apps, plugins, providers and then core are searched, and the first case-insensitive code
        // match wins.
        TalteRexComponentCollection components = _componentContext.GetAllComponents() ?? new TalteRexComponentCollection();
        TalteRexComponentPackage? component = (components.Apps ?? [])
            .Concat(components.Plugins ?? [])
            .Concat(components.Providers ?? [])
            .Append(components.Core)
            .FirstOrDefault(p => p != null && string.Equals(p.Code, componentCode, StringComparison.OrdinalIgnoreCase));

        // Only named, non-public actions count; an unknown component or one without backend
        // actions yields an empty list.
        return component?.Backend?.Actions?
            .Where(a => a != null && !string.IsNullOrWhiteSpace(a.Name) && !a.IsPublic)
            .Select(a => a.Name!)
            .ToList()
            ?? [];
    }

    private static string GenerateQueryUrl(OAuth2AuthorizationRequest parameters, string url = "")
    {
        string result = url;
        // redirect_uri is skipped when the base URL already contains it, which is what lets the
        // redirect builder pass redirect_uri as the base.
        if (!string.IsNullOrWhiteSpace(parameters.redirect_uri) && !url.Contains(parameters.redirect_uri))
        {
            result = AppendQuery(result, "redirect_uri", parameters.redirect_uri);
        }
        if (!string.IsNullOrWhiteSpace(parameters.client_id))
        {
            result = AppendQuery(result, "client_id", parameters.client_id);
        }
        if (!string.IsNullOrWhiteSpace(parameters.scope))
        {
            // The scope is decoded before AppendQuery escapes it, so it is escaped only once.
            result = AppendQuery(result, "scope", DecodeScopeParam(parameters.scope));
        }
        if (!string.IsNullOrWhiteSpace(parameters.response_type))
        {
            result = AppendQuery(result, "response_type", parameters.response_type);
        }
        if (!string.IsNullOrWhiteSpace(parameters.state))
        {
            result = AppendQuery(result, "state", parameters.state);
        }
        if (!string.IsNullOrWhiteSpace(parameters.code_challenge))
        {
            result = AppendQuery(result, "code_challenge", parameters.code_challenge);
        }
        if (!string.IsNullOrWhiteSpace(parameters.code_challenge_method))
        {
            result = AppendQuery(result, "code_challenge_method", parameters.code_challenge_method);
        }
        return result;
    }

    private static string AppendQuery(string url, string name, string value)
    {
        // AppendQuery("/cb", "scope", "openid profile") gives "/cb?scope=openid%20profile"; a null
        // value is appended as empty.
        string separator = url.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        return url + separator + name + "=" + Uri.EscapeDataString(value ?? "");
    }

    /// <summary>
    /// Allows exact redirect_uri matches, or loopback URLs that match a registered URI.
    /// </summary>
    private static bool IsRedirectUriAllowed(string requestUri, List<string> registeredUris)
    {
        // An empty request URI or an empty registration list never matches.
        if (string.IsNullOrWhiteSpace(requestUri) || registeredUris == null || registeredUris.Count == 0)
        {
            return false;
        }

        foreach (string registered in registeredUris)
        {
            if (string.IsNullOrWhiteSpace(registered))
            {
                continue;
            }

            // The exact match is ordinal, so it is case-sensitive and trailing-slash sensitive.
            if (string.Equals(requestUri, registered, StringComparison.Ordinal))
            {
                return true;
            }

            // The loopback comparison is tried only after the exact match fails for that
            // registered entry.
            if (LoopbackRedirectUrisMatch(requestUri, registered))
            {
                return true;
            }
        }

        return false;
    }
}
