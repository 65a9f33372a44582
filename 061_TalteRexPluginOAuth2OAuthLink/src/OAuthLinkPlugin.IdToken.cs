using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.Abstractions.Providers.OAuth2;
using TalteRex.Plugin.OAuth2.OAuthLink.Helpers;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;

namespace TalteRex.Plugin.OAuth2.OAuthLink
{
    public partial class OAuthLinkPlugin : TalteRexPluginBase, IOAuth2ProviderPlugin
    {
#if false // repeat: the build takes the members above GenerateIDToken from OAuthLinkPlugin.UserScopes.cs and OAuthLinkPlugin.Helpers.cs
        /// <summary>
        /// Returns scopes allowed for the authenticated user (PBAC filtering for OAuth).
        /// Client requests scope list via Get-OAuth-Authorization; we filter by action authorization.
        /// </summary>
        public async Task<APIResult> GetUserScopes(string requestedScopes)
        {
            var allowedScopes = string.Empty;
            var decodedRequested = DecodeScopeParam(requestedScopes);

            Console.WriteLine($"[OAuth2][GetUserScopes] START requestedScopes='{requestedScopes}' decoded='{decodedRequested}'");

            if (string.IsNullOrWhiteSpace(decodedRequested))
            {
                Console.WriteLine("[OAuth2][GetUserScopes] Empty request → returning empty allowed list");
                return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(allowedScopes);
            }

            // Fetch scope definitions from catalog
            var scopesResult = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_SCOPES", null, null);
            if (scopesResult.Success && (scopesResult.Data as List<Dictionary<string, object>>)?.Count > 0)
            {
                var allScopes = scopesResult.Data as List<Dictionary<string, object>>;
                var requestedScopesList = decodedRequested.ToLower().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();

                Console.WriteLine(
                    $"[OAuth2][GetUserScopes] Parsed requested=[{string.Join(" | ", requestedScopesList)}], " +
                    $"catalogCount={allScopes?.Count ?? 0}"
                );

                var requestedScopesData = allScopes?
                    .Where(scope => scope.ContainsKey("Slug") && requestedScopesList.Contains(scope["Slug"]?.ToString()?.ToLower() ?? ""))
                    .Distinct()
                    .ToList();

                Console.WriteLine(
                    $"[OAuth2][GetUserScopes] Matched catalog scopes={requestedScopesData?.Count ?? 0}: " +
                    $"[{string.Join(" | ", requestedScopesData?.Select(s => s["Slug"]?.ToString()) ?? Array.Empty<string>())}]"
                );

                var missingFromCatalog = requestedScopesList
                    .Where(r => requestedScopesData == null || !requestedScopesData.Any(s => string.Equals(s["Slug"]?.ToString(), r, StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                if (missingFromCatalog.Count > 0)
                {
                    Console.WriteLine(
                        $"[OAuth2][GetUserScopes] NOT IN CATALOG (will stay restricted): [{string.Join(" | ", missingFromCatalog)}]"
                    );
                }

                if ((requestedScopesData?.Count ?? 0) > 0)
                {
                    var allowedScopesList = new ConcurrentBag<string>();
                    var allActions = _componentContext.GetAllActions() ?? new List<TalteRexComponentAction>();
                    Console.WriteLine($"[OAuth2][GetUserScopes] actionsCatalog={allActions.Count}");

                    var tasks = requestedScopesData!.Select(async scope =>
                    {
                        var scopeSlug = scope["Slug"]?.ToString()?.Trim() ?? "";
                        if (string.IsNullOrWhiteSpace(scopeSlug))
                        {
                            Console.WriteLine("[OAuth2][GetUserScopes] Skip scope with empty Slug");
                            return;
                        }

                        // If scope is not a component action scope (e.g. simple local scope), add directly.
                        if (!IsComponentActionScope(scopeSlug, allActions))
                        {
                            Console.WriteLine($"[OAuth2][GetUserScopes] ALLOW '{scopeSlug}' (simple scope, no PBAC)");
                            allowedScopesList.Add(scopeSlug);
                            return;
                        }

                        Console.WriteLine($"[OAuth2][GetUserScopes] Evaluating scope='{scopeSlug}' via component-action PBAC");
                        var pbacAllowed = await IsComponentScopeAuthorized(scopeSlug, allActions);
                        if (pbacAllowed)
                        {
                            Console.WriteLine($"[OAuth2][GetUserScopes] ALLOW '{scopeSlug}' (PBAC IsAuthorized)");
                            allowedScopesList.Add(scopeSlug);
                        }
                        else
                        {
                            Console.WriteLine($"[OAuth2][GetUserScopes] DENY '{scopeSlug}' (PBAC IsAuthorized=false)");
                        }
                    });

                    await Task.WhenAll(tasks);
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

        /// <summary>
        /// PBAC for OAuth scopes: scope must match actions in the componentcontext.
        /// Apps need not know componentname — authorization is resolved from the action catalog.
        /// Format: resourceName:actionName or resourceName:* (all actions on that resource).
        /// </summary>
        private static bool IsComponentActionScope(string scopeName, List<TalteRexComponentAction> allActions)
        {
            var separatorIndex = scopeName.IndexOf(':');
            if (separatorIndex <= 0 || separatorIndex >= scopeName.Length - 1)
            {
                return false;
            }

            var resourceName = scopeName.Substring(0, separatorIndex).Trim();
            var actionOrWildcard = scopeName.Substring(separatorIndex + 1).Trim();

            if (string.IsNullOrWhiteSpace(resourceName) || string.IsNullOrWhiteSpace(actionOrWildcard))
            {
                return false;
            }

            if (actionOrWildcard == "*")
            {
                return allActions.Any(a =>
                    a.Authorization != null &&
                    string.Equals(a.Authorization.ResourceName, resourceName, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(a.Authorization.ResourceType, "open", StringComparison.OrdinalIgnoreCase));
            }

            return allActions.Any(a => string.Equals(a.Name, actionOrWildcard, StringComparison.OrdinalIgnoreCase));
        }

        private async Task<bool> IsComponentScopeAuthorized(string scopeName, List<TalteRexComponentAction> allActions)
        {
            var separatorIndex = scopeName.IndexOf(':');
            if (separatorIndex <= 0 || separatorIndex >= scopeName.Length - 1)
            {
                Console.WriteLine($"[OAuth2][GetUserScopes] PBAC skip '{scopeName}' — not resource:action format");
                return false;
            }

            var resourceName = scopeName.Substring(0, separatorIndex).Trim();
            var actionOrWildcard = scopeName.Substring(separatorIndex + 1).Trim();

            if (string.IsNullOrWhiteSpace(resourceName) || string.IsNullOrWhiteSpace(actionOrWildcard))
            {
                return false;
            }

            var checks = new List<(string resourceType, string resourceName, string action)>();
            if (actionOrWildcard == "*")
            {
                checks = allActions
                    .Where(a =>
                        a.Authorization != null &&
                        !string.IsNullOrWhiteSpace(a.Authorization.ResourceName) &&
                        string.Equals(a.Authorization.ResourceName, resourceName, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(a.Authorization.ResourceType, "open", StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(a.Authorization.Action))
                    .Select(a => (a.Authorization.ResourceType ?? "", a.Authorization.ResourceName ?? "", a.Authorization.Action ?? ""))
                    .Distinct()
                    .ToList();

                Console.WriteLine($"[OAuth2][GetUserScopes] PBAC wildcard '{scopeName}' distinct auth checks={checks.Count}");

                if (checks.Count == 0)
                {
                    return false;
                }
            }
            else
            {
                // Specific action
                var targetAction = allActions.FirstOrDefault(a =>
                    string.Equals(a.Name, actionOrWildcard, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(a.Authorization?.ResourceName, resourceName, StringComparison.OrdinalIgnoreCase));

                if (targetAction?.Authorization == null ||
                    string.IsNullOrWhiteSpace(targetAction.Authorization.ResourceType) ||
                    string.IsNullOrWhiteSpace(targetAction.Authorization.ResourceName) ||
                    string.IsNullOrWhiteSpace(targetAction.Authorization.Action) ||
                    string.Equals(targetAction.Authorization.ResourceType, "open", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"[OAuth2][GetUserScopes] PBAC DENY '{scopeName}' — action not found or missing Authorization");
                    return false;
                }

                checks.Add((
                    targetAction.Authorization.ResourceType,
                    targetAction.Authorization.ResourceName,
                    targetAction.Authorization.Action));
            }

            foreach (var (resourceType, checkResourceName, action) in checks)
            {
                var actionRequest = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Authorization().IsAuthorized,
                    Data = new IsAuthorizedModel
                    {
                        ResourceType = resourceType,
                        ResourceName = checkResourceName,
                        Action = action
                    }
                };

                var result = await _componentContext.Actions.RunAction(actionRequest);
                Console.WriteLine($"[OAuth2][GetUserScopes] PBAC IsAuthorized {resourceType}/{checkResourceName}/{action} Success={result.Success} ErrorCode='{result.ErrorCode}'");
                if (!result.Success)
                {
                    return false;
                }
            }

            return true;
        }

        private static string GenerateQueryUrl(OAuth2AuthorizationRequest parameters, string url = "")
        {
            var out_put = url;

            if (!string.IsNullOrWhiteSpace(parameters.redirect_uri) && !url.Contains(parameters.redirect_uri))
            {
                out_put = AppendQuery(out_put, "redirect_uri", parameters.redirect_uri);
            }

            if (!string.IsNullOrWhiteSpace(parameters.client_id))
            {
                out_put = AppendQuery(out_put, "client_id", parameters.client_id);
            }

            if (!string.IsNullOrWhiteSpace(parameters.scope))
            {
                out_put = AppendQuery(out_put, "scope", DecodeScopeParam(parameters.scope));
            }

            if (!string.IsNullOrWhiteSpace(parameters.response_type))
            {
                out_put = AppendQuery(out_put, "response_type", parameters.response_type);
            }

            if (!string.IsNullOrWhiteSpace(parameters.state))
            {
                out_put = AppendQuery(out_put, "state", parameters.state);
            }

            return out_put;
        }

        private static string AppendQuery(string url, string name, string value)
        {
            var separator = url.Contains('?', StringComparison.Ordinal) ? "&" : "?";
            return $"{url}{separator}{name}={Uri.EscapeDataString(value ?? string.Empty)}";
        }

        private static bool HasScope(string? scopes, string scope)
        {
            if (string.IsNullOrWhiteSpace(scopes) || string.IsNullOrWhiteSpace(scope))
            {
                return false;
            }

            return scopes.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Any(s => string.Equals(s.Trim(), scope, StringComparison.OrdinalIgnoreCase));
        }

        private static string StripQueryParam(string queryParams, string name)
        {
            if (string.IsNullOrWhiteSpace(queryParams) || string.IsNullOrWhiteSpace(name))
            {
                return queryParams ?? string.Empty;
            }

            var pathOnly = queryParams.Split('?')[0];
            var queryPart = queryParams.IndexOf('?', StringComparison.Ordinal) >= 0
                ? queryParams[(queryParams.IndexOf('?', StringComparison.Ordinal) + 1)..]
                : string.Empty;

            if (string.IsNullOrEmpty(queryPart))
            {
                return queryParams;
            }

            var parts = queryPart.Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Where(part => !part.StartsWith($"{name}=", StringComparison.OrdinalIgnoreCase) &&
                               !string.Equals(part, name, StringComparison.OrdinalIgnoreCase))
                .ToList();

            return parts.Count == 0 ? pathOnly : $"{pathOnly}?{string.Join("&", parts)}";
        }

        private bool RequestTokensVerification(Guid? userId, string requestToken)
        {
            try
            {
                // Client/problem may send the same "token" twice (e.g. code + id_token); avoid JWT.NET throw on invalid signature.
                if (string.IsNullOrWhiteSpace(requestToken) ||
                    !OAuth2JWTHelper.LooksLikeJwt(requestToken) ||
                    !OAuth2JWTHelper.IsJWTValid(requestToken, _componentContext) ||
                    OAuth2JWTHelper.IsJWTExpired(requestToken) ||
                    !userId.HasValue || userId == Guid.Empty)
                {
                    return false;
                }

                var jwtToken = new JwtSecurityTokenHandler().ReadJwtToken(requestToken);

                if (jwtToken?.Claims == null ||
                    !jwtToken.Claims.Any(c => c.Type.Contains(JWTClaimTypes.Sub.ToString())) ||
                    !jwtToken.Claims.Any(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.ComponentContextTokenType])))
                {
                    return false;
                }

                var tokenType = jwtToken.Claims.First(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.ComponentContextTokenType])).Value;

                if (string.IsNullOrWhiteSpace(tokenType) || tokenType != JWTTokenTypes.AccessToken.ToString())
                {
                    return false;
                }

                return string.Equals(userId.ToString(), jwtToken.Claims.First(c => c.Type.Contains(JWTClaimTypes.Sub.ToString())).Value, StringComparison.OrdinalIgnoreCase);

            }
            catch (Exception)
            {
                return false;
            }
        }

#endif
        private async Task<string> GenerateIDToken(Guid userId, string client_id, string scope, IComponentContext componentContext)
        {
            var claims = new List<Claim>
            {
                new Claim(JWTClaimTypes.Sub.ToString(), userId.ToString()),
                new Claim("Iat", Int64.Parse(DateTime.UtcNow.ToString("yyyyMMddHHmmss")).ToString()),
                new Claim("Azp", client_id),
                new Claim(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType], JWTTokenTypes.id_token.ToString()),
            };

            if (!string.IsNullOrWhiteSpace(scope))
            {
                var conditions = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "Id",
                        Condition = AttributeCondition.Equal,
                        Value = userId
                    }
                };
                var results = (await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USERS", conditions)).Data as List<Dictionary<string, object>>;

                if ((results?.Count ?? 0) > 0)
                {
                    if (HasScope(scope, "email"))
                    {
                        claims.Add(new Claim(JwtRegisteredClaimNames.Email, results[0]["Email"].ToString()));
                        claims.Add(new Claim("email_verified", results[0]["EmailVerified"].ToString()));
                    }

                    if (HasScope(scope, "profile") || HasScope(scope, "name"))
                    {
                        claims.Add(new Claim(JwtRegisteredClaimNames.Name, results[0]["Fullname"].ToString()));
                    }

                    if (scope.Contains("address"))
                    {
                        claims.Add(new Claim("address", results[0]["Address"]?.ToString() ?? string.Empty));
                    }

                    if (scope.Contains("phone"))
                    {
                        claims.Add(new Claim("phone", results[0]["Phone"]?.ToString() ?? string.Empty));
                    }

                    if (scope.Contains("roles"))
                    {
                        var roleNames = await GetUserRoleNames(userId);
                        foreach (var roleName in roleNames)
                        {
                            claims.Add(new Claim("roles", roleName));
                        }
                    }

                    if (scope.Contains("is_root"))
                    {
                        var isRoot = _componentContext.Environment.IsRoot(userId);
                        claims.Add(new Claim("is_root", isRoot.ToString().ToLowerInvariant()));
                    }

                    if (scope.Contains("is_verified"))
                    {
                        var emailVerifiedValue = results[0].GetValueOrDefault("EmailVerified");
                        var isVerified = emailVerifiedValue is bool verifiedBool
                            ? verifiedBool
                            : bool.TryParse(emailVerifiedValue?.ToString(), out var parsedVerified) && parsedVerified;
                        claims.Add(new Claim("is_verified", isVerified.ToString().ToLowerInvariant()));
                    }
                }
            }

            DateTime tokenExpiryDate = DateTime.UtcNow;
            tokenExpiryDate = tokenExpiryDate.AddMinutes(60);

            return OAuth2JWTHelper.GenerateToken(claims, tokenExpiryDate, componentContext);
        }

#if false // repeat: the build takes GetUserRoleNames and IsLegacyDefaultLogo from OAuthLinkPlugin.Helpers.cs
        private async Task<List<string>> GetUserRoleNames(Guid userId)
        {
            if (_componentContext.Environment.IsRoot(userId))
            {
                return new List<string> { "Root" };
            }

            var userRoleConditions = new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem
                {
                    Name = "User",
                    Condition = AttributeCondition.Equal,
                    Value = userId
                }
            };

            var userRolesResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES", userRoleConditions);
            var userRoles = userRolesResult.Data as List<Dictionary<string, object>> ?? new List<Dictionary<string, object>>();

            var roleIds = userRoles
                .Select(x => x.TryGetValue("Role", out var roleIdObj) && Guid.TryParse(roleIdObj?.ToString(), out var roleId) ? roleId : Guid.Empty)
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();

            if (roleIds.Count == 0)
            {
                return new List<string>();
            }

            var rolesResult = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_ROLES", null);
            if (rolesResult.Data is not List<Dictionary<string, object>> allRoles)
            {
                return new List<string>();
            }

            return allRoles
                .Where(role => role.TryGetValue("Id", out var roleIdObj) && Guid.TryParse(roleIdObj?.ToString(), out var roleId) && roleIds.Contains(roleId))
                .Select(role =>
                {
                    var description = role.TryGetValue("Description", out var descriptionObj) ? descriptionObj?.ToString() : null;
                    if (!string.IsNullOrWhiteSpace(description))
                    {
                        return description;
                    }

                    return role.TryGetValue("Name", out var nameObj) ? nameObj?.ToString() ?? string.Empty : string.Empty;
                })
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private static bool IsLegacyDefaultLogo(string logo)
        {
            // Legacy PNG base64 contains this fragment; SVG default does not.
            return !string.IsNullOrWhiteSpace(logo) &&
                   logo.Contains("EUgAAAEAAAABACAY", StringComparison.Ordinal);
        }
#endif
    }
}
