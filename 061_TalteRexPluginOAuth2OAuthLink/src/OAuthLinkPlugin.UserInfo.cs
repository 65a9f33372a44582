/*
 * Builds the OAuth2 provider's token and user-info responses. GenerateToken loads the user's row
 * once and adds a claim for each requested scope before signing the token with a 60-minute
 * lifetime. GetUserInfo does the reverse: it verifies a bearer token, reads its scopes and user
 * id, and answers from the same row source and role lookup, so both paths map scopes to the same
 * columns. OAuth2 protocol errors are sent as an OAuth2Error payload under a success code, while
 * platform errors use error codes. GetScopeComponents flattens component packages and their action
 * names into anonymous objects for scope listings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.OAuth2;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Plugin.OAuth2.OAuthLink.Constants;
using TalteRex.Plugin.OAuth2.OAuthLink.Enums;
using TalteRex.Plugin.OAuth2.OAuthLink.Helpers;

namespace TalteRex.Plugin.OAuth2.OAuthLink;

public partial class OAuthLinkPlugin : TalteRexPluginBase, IOAuth2ProviderPlugin
{
    /// <summary>
    /// Appends one entry per package to the caller's list rather than returning a new one, so
    /// several groups can be gathered into one result. When packages is null it logs and leaves the
    /// list unchanged.
    /// </summary>
    private static void AddComponentBag(
        string group,
        IEnumerable<TalteRexComponentPackage>? packages,
        List<object> result)
    {
        if (packages == null)
        {
            Console.WriteLine($"[OAuthLink][GetScopeComponents] {group}: packages is null");
            return;
        }

        foreach (var pkg in packages)
        {
            // Packages without a code are skipped, because the code is the entry's identity and
            // its fallback name.
            if (string.IsNullOrWhiteSpace(pkg.Code)) continue;

            // A package with no backend contributes an empty action list, and actions with blank
            // names are dropped, so an entry may have zero actions.
            var actions = (pkg.Backend?.Actions ?? new List<TalteRexComponentAction>())
                .Where(a => !string.IsNullOrWhiteSpace(a.Name))
                .Select(a => (object)new
                {
                    Name = a.Name
                })
                .ToList();

            Console.WriteLine($"[OAuthLink][GetScopeComponents] {group}: Code='{pkg.Code}' Actions={actions.Count}");

            // Name falls back to Code when blank. For example, Code 'crm' with an empty Name
            // yields Name 'crm'.
            result.Add(new
            {
                Code = pkg.Code,
                Name = string.IsNullOrWhiteSpace(pkg.Name) ? pkg.Code : pkg.Name,
                Actions = actions
            });
        }
    }

    /// <summary>
    /// The invalid_client failure is sent as an OAuth2Error body under a success code, so callers
    /// must inspect the payload and not only the result status.
    /// </summary>
    internal static APIResult OAuth2ClientAuthenticationFailedResult()
    {
        return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY
            .GetAPIResult(new OAuth2Error
            {
                error = "invalid_client",
                error_description = "Client authentication failed"
            });
    }

    private async Task<string> GenerateToken(Guid userId, string client_id, string? scope, IComponentContext componentContext)
    {
        var claims = new List<Claim>();
        claims.Add(new Claim(JWTClaimTypes.UserId.ToString(), userId.ToString()));
        // The value is the UTC time's digits run together from year to second, read as one number,
        // so it is not a count of seconds since the Unix epoch.
        claims.Add(new Claim("Iat", long.Parse(DateTime.UtcNow.ToString("yyyyMMddHHmmss")).ToString()));
        claims.Add(new Claim("Azp", client_id));
        claims.Add(new Claim(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType], JWTTokenTypes.access_token.ToString()));

        // With no scope, the token carries only the four base claims and no user data is read.
        if (!string.IsNullOrWhiteSpace(scope))
        {
            var filters = new List<DatabaseQuerySearchItem>
            {
                new DatabaseQuerySearchItem
                {
                    Name = nameof(OAuth2User.Id),
                    Condition = Abstractions.Providers.Database.AttributeCondition.Equal,
                    Value = userId
                }
            };

            var usersResult = await GetUserRowsResult(userId);
            if (!usersResult.Success)
            {
                // A failed user lookup aborts token creation with that lookup's error code and
                // message instead of issuing a token without profile claims.
                throw new TalteRexException(
                    new ErrorCode(usersResult.ErrorCode, usersResult.Message, usersResult.AdditionalErrorInformation),
                    null);
            }

            var users = usersResult.Data as List<Dictionary<string, object>>;

            // An unknown user gives a token with only the base claims and no error.
            if ((users?.Count ?? 0) > 0)
            {
                // These tests match substrings of the raw scope string, so a scope is found even
                // when it is only part of a longer word. GetUserInfo matches whole entries of a
                // scope list instead.
                if (scope.Contains("email"))
                {
                    // Each indexer throws if the column is missing from the row, and ToString
                    // throws if the stored value is null.
                    claims.Add(new Claim("email", users[0]["Email"].ToString()!));
                    claims.Add(new Claim("email_verified", users[0]["EmailVerified"].ToString()!));
                }
                if (scope.Contains("profile") || scope.Contains("name"))
                {
                    claims.Add(new Claim("name", users[0]["Fullname"].ToString()!));
                }
                if (scope.Contains("address") && users[0]["Address"] != null)
                {
                    claims.Add(new Claim("address", users[0]["Address"].ToString()!));
                }
                if (scope.Contains("phone") && users[0]["Phone"] != null)
                {
                    claims.Add(new Claim("phone", users[0]["Phone"].ToString()!));
                }
                if (scope.Contains("roles"))
                {
                    // Each role becomes its own "roles" claim, so three roles give three claims
                    // with the same type.
                    var roles = await GetUserRoleNames(userId);
                    foreach (var role in roles)
                    {
                        claims.Add(new Claim("roles", role));
                    }
                }
                if (scope.Contains("is_root"))
                {
                    // This reads the plugin's _componentContext field, not the componentContext
                    // parameter, and writes the boolean as lowercase "true" or "false".
                    claims.Add(new Claim("is_root",
                        _componentContext!.Environment.IsRoot(userId).ToString().ToLowerInvariant()));
                }
                if (scope.Contains("is_verified"))
                {
                    // Slightly more robust in case EmailVerified is stored as bool or string.
                    var emailVerifiedVal = users[0].GetValueOrDefault("EmailVerified");
                    // A stored bool is used as is. Any other value counts only if its text parses
                    // as true, so null, "yes" or "1" all give false.
                    bool isVerified =
                        emailVerifiedVal is bool b
                            ? b
                            : bool.TryParse(emailVerifiedVal?.ToString(), out var parsed) && parsed;

                    claims.Add(new Claim("is_verified", isVerified.ToString().ToLowerInvariant()));
                }
            }
        }

        var dateTime = DateTime.UtcNow;
        // The token expires 60 minutes after creation, by the UTC clock.
        dateTime = dateTime.AddMinutes(60);

        return OAuth2JWTHelper.GenerateToken(claims, dateTime, componentContext);
    }

    public async Task<APIResult> GetUserInfo()
    {
        try
        {
            // tier check
            var tierCheckResult = await CheckOAuth2Tier();
            // The tier check runs before the header is read, so an ineligible tier is rejected
            // even when the token is valid.
            if (!tierCheckResult.Success)
            {
                return tierCheckResult;
            }
            var httpContext = _httpContextAccessor?.HttpContext;
            var authHeader = httpContext?.Request.Headers["Authorization"].FirstOrDefault();

            // The prefix check is case-sensitive and needs exactly one space, so "bearer x" is
            // rejected as a malformed header.
            if (string.IsNullOrWhiteSpace(authHeader) || !authHeader.StartsWith("Bearer "))
            {
                return ErrorCodes.Get().OAuth2().DATA_NOT_VALID.GetAPIResult("Missing or invalid Authorization header");
            }

            var accessToken = authHeader.Substring("Bearer ".Length).Trim();

            // Validate token response
            if (!(await VerifyJWTToken(accessToken)).Success)
            {
                var err = new OAuth2Error
                {
                    error = "invalid_token",
                    error_description =
                        "Access token is expired, disabled, or deleted, or the user has globally signed out."
                };
                // Like the client failure, an invalid token is returned as an OAuth2Error body
                // under a success code.
                return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(err);
            }

            // Extract scopes
            List<string> scopes = OAuth2JWTHelper.GetScopesFromToken(accessToken);

            // Extract IdentityID
            Guid identityId = OAuth2JWTHelper.GetUserIdFromToken(accessToken);

            // An empty user id from the token falls through to the same invalid_token response as
            // a failed verification.
            if (identityId != Guid.Empty)
            {
                var filters = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = nameof(OAuth2User.Id),
                        CaseSensitive = false,
                        Condition = Abstractions.Providers.Database.AttributeCondition.Equal,
                        Value = identityId
                    }
                };

                var usersResult = await GetUserRowsResult(identityId);
                // The lookup's Success flag is not checked here. A failed or empty result becomes
                // an empty list and ends in the invalid_token response.
                var users = usersResult.Data as List<Dictionary<string, object>> ?? new();

                var userInfo = new Dictionary<string, object?>
                {
                    {"sub", identityId},
                    {"scope", string.Join(" ", scopes)}
                };

                if ((users?.Count ?? 0) > 0)
                {
                    if (scopes.Contains("email"))
                    {
                        // Values go in as stored objects, not strings. Unlike the token claims,
                        // "username" is also added for the profile or name scopes.
                        userInfo.Add("email", users[0]["Email"]);
                        userInfo.Add("email_verified", users[0]["EmailVerified"]);
                    }
                    if (scopes.Contains("profile") || scopes.Contains("name"))
                    {
                        userInfo.Add("name", users[0]["Fullname"]);
                        userInfo.Add("username", users[0]["Username"]);
                    }
                    if (scopes.Contains("address"))
                    {
                        userInfo.Add("address", users[0]["Address"]);
                    }
                    if (scopes.Contains("phone"))
                    {
                        userInfo.Add("phone_number", users[0]["Phone"]);
                    }
                    if (scopes.Contains("roles"))
                    {
                        var roles = await GetUserRoleNames(identityId);
                        // Roles are added as one collection value, not as repeated entries.
                        userInfo.Add("roles", roles);
                    }
                    if (scopes.Contains("is_root"))
                    {
                        // The flag is added as a real bool here, whereas the token stores it as
                        // lowercase text.
                        userInfo.Add("is_root", _componentContext!.Environment.IsRoot(identityId));
                    }
                    if (scopes.Contains("is_verified"))
                    {
                        var emailVerifiedVal = users[0].GetValueOrDefault("EmailVerified");
                        bool isVerified =
                            emailVerifiedVal is bool b
                                ? b
                                : bool.TryParse(emailVerifiedVal?.ToString(), out var parsed) && parsed;

                        userInfo.Add("is_verified", isVerified);
                    }

                    return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(userInfo);
                }
            }

            var error = new OAuth2Error
            {
                error = "invalid_token",
                error_description =
                    "Access token is expired, disabled, or deleted, or the user has globally signed out."
            };
            return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(error);
        }
        catch (TalteRexException ex)
        {
            // Platform exceptions, including those from the user lookup, keep their own error code
            // and message.
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Error] {ex}");
            // Any other exception is logged to the console and reported as DATA_NOT_VALID with an
            // empty message, so its details stay out of the response.
            return ErrorCodes.Get().OAuth2().DATA_NOT_VALID.GetAPIResult("");
        }
    }
}
