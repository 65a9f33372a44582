/*
 * Issues and checks HMAC-SHA256 signed JWTs for the OAuth sign-in extension, and reads claims back
 * out of them. GenerateAccessToken and GenerateRequestToken build claim lists and pass them to
 * GenerateToken, while IsJWTValid checks a token through GetJWTValidationParameters. Both routes
 * call EnsureJwtSigningMaterial, so signing and checking always use the same issuer and key, which
 * are taken from component configuration and created there on first use. The Get…FromToken readers
 * and the lifetime checks only decode the token and never verify its signature, so they return
 * claims from any well-formed token, signed or not.
 */
using System.Linq;

using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Plugin.OAuth2.OAuthLink.Constants;
using TalteRex.Plugin.OAuth2.OAuthLink.Extensions;
using Microsoft.IdentityModel.Tokens;

namespace TalteRex.Plugin.OAuth2.OAuthLink.Helpers;

/// <summary>
/// JWT token helper for OAuth2 service-to-service communication.
/// Handles token generation, validation, and claims extraction (issuer, secret, userId, scopes, sid).
/// </summary>
public static class OAuth2JWTHelper
{
    /// <summary>
    /// Static token definition shared by every caller. GetUserDefinition wraps this same instance,
    /// so a change made through one returned definition is seen by all. It sets a lifetime for each
    /// token kind (for example access 30 minutes, refresh 7 days) and lists which user and role
    /// attributes become claims; role ids are included as an array.
    /// </summary>
    private static readonly JWTDefinition _jwtConfig = new()
    {
        AccessJWTExpirationTime = new JWTExpirationTime
        {
            Value = 30,
            TimeType = JWTExpirationTimeTypes.Minutes
        },
        RefreshJWTExpirationTime = new JWTExpirationTime
        {
            Value = 7,
            TimeType = JWTExpirationTimeTypes.Days
        },
        VerifyJWTExpirationTime = new JWTExpirationTime
        {
            Value = 30,
            TimeType = JWTExpirationTimeTypes.Minutes
        },
        ForgotPasswordJWTExpirationTime = new JWTExpirationTime
        {
            Value = 60,
            TimeType = JWTExpirationTimeTypes.Minutes
        },
        ChangeEmailJWTExpirationTime = new JWTExpirationTime
        {
            Value = 60,
            TimeType = JWTExpirationTimeTypes.Minutes
        },
        AccessJWTClaims =
        [
            new JWTClaim
            {
                Collection = "Users",
                Attribute = "Username",
                ClaimType = JWTClaimTypes.Name
            },
            new JWTClaim
            {
                Collection = "Users",
                Attribute = "Fullname",
                ClaimType = JWTClaimTypes.Name
            },
            new JWTClaim
            {
                Collection = "Users",
                Attribute = "Id",
                ClaimType = JWTClaimTypes.Id
            },
            new JWTClaim
            {
                Collection = "Users",
                Attribute = "Email",
                ClaimType = JWTClaimTypes.Email
            },
            new JWTClaim
            {
                Collection = "Roles",
                Attribute = "Id",
                ClaimType = JWTClaimTypes.Role,
                IncludeAs = JWTClaimIncludeTypes.MultipleValues
            }
        ],
        RefreshJWTClaims =
        [
            new JWTClaim
            {
                Collection = "Users",
                Attribute = "Id",
                ClaimType = JWTClaimTypes.Id
            }
        ],
        VerifyJWTClaims =
        [
            new JWTClaim
            {
                Collection = "Users",
                Attribute = "Id",
                ClaimType = JWTClaimTypes.Id
            }
        ],
        ForgotPasswordJWTClaims =
        [
            new JWTClaim
            {
                Collection = "Users",
                Attribute = "Id",
                ClaimType = JWTClaimTypes.Id
            }
        ],
        ChangeEmailJWTClaims =
        [
            new JWTClaim
            {
                Collection = "Users",
                Attribute = "Id",
                ClaimType = JWTClaimTypes.Id
            },
            new JWTClaim
            {
                Collection = "Users",
                Attribute = "Email",
                ClaimType = JWTClaimTypes.Email
            }
        ]
    };

    /// <summary>
    /// Get default JWT definition for OAuth2 tokens
    /// </summary>
    public static UserDefinition GetUserDefinition()
    {
        return new UserDefinition
        {
            JWT = _jwtConfig
        };
    }

    /// <summary>
    /// Adds a JWTExpirationTime to dateTime according to its unit; a null span returns dateTime
    /// unchanged. For example 30 minutes added to 10:00 gives 10:30. AddMonths and AddYears take
    /// whole numbers, so the value is cast to int and any fraction is dropped (1.5 months adds 1
    /// month). A unit not listed falls back to adding hours.
    /// </summary>
    public static DateTime LoadJWTExpirationTime(JWTExpirationTime? jwtExpirationTime, DateTime dateTime)
    {
        DateTime nDateTime = dateTime;
        if (jwtExpirationTime != null)
        {
            nDateTime = jwtExpirationTime.TimeType switch
            {
                JWTExpirationTimeTypes.Seconds => nDateTime.AddSeconds(jwtExpirationTime.Value),
                JWTExpirationTimeTypes.Minutes => nDateTime.AddMinutes(jwtExpirationTime.Value),
                JWTExpirationTimeTypes.Hours => nDateTime.AddHours(jwtExpirationTime.Value),
                JWTExpirationTimeTypes.Days => nDateTime.AddDays(jwtExpirationTime.Value),
                JWTExpirationTimeTypes.Months => nDateTime.AddMonths((int)jwtExpirationTime.Value),
                JWTExpirationTimeTypes.Years => nDateTime.AddYears((int)jwtExpirationTime.Value),
                _ => nDateTime.AddHours(jwtExpirationTime.Value),
            };
        }

        return nDateTime;
    }

    /// <summary>
    /// Ensures OAuth2 JWT issuer + signing key exist in component config.
    /// First write creates the row; subsequent calls reuse it so tokens are valid across app restarts.
    /// </summary>
    private static (string Issuer, string SigningKey) EnsureJwtSigningMaterial(IComponentContext componentContext)
    {
        OAuthLinkPluginOBROVIKConfiguration obrovikConfiguration = OBROVIKConfiguration.Get().Plugin().OAuthlinkPlugin();

        // The async config calls are waited on synchronously so the synchronous public methods
        // here can use them. A null result becomes an empty string, so the blank check below
        // covers missing and empty values alike.
        string issuer = componentContext.Config
            .GetConfig("OBROVIK_PLUGIN_OAUTH2_OAUTHLINK", obrovikConfiguration.JwtTokenIssuer)
            .ConfigureAwait(false).GetAwaiter().GetResult()?.ToString() ?? "";

        if (string.IsNullOrWhiteSpace(issuer))
        {
            // A blank issuer is replaced by the default and written back, so later reads, and
            // tokens issued after a restart, use the same value.
            issuer = obrovikConfiguration.DefaultJwtTokenIssuer;
            componentContext.Config.SetConfig(
                "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK",
                obrovikConfiguration.JwtTokenIssuer,
                issuer).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        string signingKey = componentContext.Config
            .GetSecret("OBROVIK_PLUGIN_OAUTH2_OAUTHLINK", obrovikConfiguration.JwtTokenSecretKey)
            .ConfigureAwait(false).GetAwaiter().GetResult()?.ToString() ?? "";

        if (string.IsNullOrWhiteSpace(signingKey))
        {
            // A missing key is generated once and stored as a secret. Reusing it is what keeps
            // earlier tokens checkable; replacing the stored secret makes every token already
            // issued fail its signature check.
            signingKey = OAuthLinkPlugin.GenerateRandomSecret(32);
            componentContext.Config.SetSecret(
                "OBROVIK_PLUGIN_OAUTH2_OAUTHLINK",
                obrovikConfiguration.JwtTokenSecretKey,
                signingKey).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        return (issuer, signingKey);
    }

    /// <summary>
    /// Generate JWT token with claims
    /// </summary>
    public static string GenerateToken(
        List<System.Security.Claims.Claim> claims,
        DateTime tokenExpiryDate,
        IComponentContext componentContext)
    {
        // Get JWT configuration from app configuration
        (string issuer, string signingKey) = EnsureJwtSigningMaterial(componentContext);

        // The key is the UTF-8 bytes of the stored string, the same way GetJWTValidationParameters
        // builds its key; if the two encodings differed, no signature would match.
        SigningCredentials credentials = new(
            new SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(signingKey)),
           SecurityAlgorithms.HmacSha256);

        // The issuer is passed as both issuer and audience, which is why validation also sets
        // ValidAudience to the issuer.
        System.IdentityModel.Tokens.Jwt.JwtSecurityToken token = new(
            issuer,
            issuer,
            claims,
            expires: tokenExpiryDate,
            signingCredentials: credentials);

        return new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().WriteToken(token);
    }

    /// <summary>
    /// Check if JWT lifetime is still valid with minimum time buffer
    /// </summary>
    public static bool IsJWTLifetimeValid(string token, double before = 5)
    {
        try
        {
            // Decodes without checking the signature; only the exp time matters here.
            System.IdentityModel.Tokens.Jwt.JwtSecurityToken? jwt = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().ReadJwtToken(token);
            if (jwt != null && jwt.Claims != null)
            {
                // The presence test matches any claim type that contains exp, but the value is
                // read from the claim named exactly exp; if no claim has that exact name, First
                // throws and the catch returns false.
                if (jwt.Claims.Any(c => c.Type.Contains("exp")))
                {
                    DateTime tokenExpires = System.DateTimeOffset.FromUnixTimeSeconds(long.Parse(jwt.Claims.First(claim => claim.Type.Equals("exp")).Value)).UtcDateTime;
                    DateTime currentTime = DateTime.UtcNow;
                    TimeSpan timeSpan = tokenExpires - currentTime;
                    // before is a margin in minutes. A token expiring at 12:10 and checked at
                    // 12:00 has 10 minutes left, and 10 > 5 gives true; checked at 12:06 it has 4
                    // minutes left and gives false.
                    return timeSpan.TotalMinutes > before;
                }
            }
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Validate JWT token signature and issuer
    /// </summary>
    public static bool IsJWTValid(string token, IComponentContext componentContext)
    {
        try
        {
            // The shape check turns opaque or malformed strings into a plain false without
            // reaching the validator.
            if (string.IsNullOrWhiteSpace(token) || !LooksLikeJwt(token))
            {
                return false;
            }

            System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler tokenHandler = new();
            // ValidateToken throws on a bad signature, a wrong issuer or audience, or an expiry
            // beyond the allowed clock skew; every throw lands in the catch.
            System.Security.Claims.ClaimsPrincipal principal = tokenHandler.ValidateToken(token, GetJWTValidationParameters(componentContext), out _);

            if (principal.Identity != null)
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            // The exception type and message go to the console, and the token is rejected.
            Console.WriteLine("[OAuth2][IsJWTValid] rejected: " + ex.GetType().FullName + ": " + ex.Message);
            return false;
        }
        return false;
    }

    /// <summary>
    /// Checks only the form of a compact token: no spaces or commas, and exactly two dots, as in
    /// header.payload.signature. For example a.b.c passes, while a.b, and a five-part string with
    /// four dots, both fail. Nothing is decoded.
    /// </summary>
    public static bool LooksLikeJwt(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        if (token.Contains(' ', StringComparison.Ordinal) || token.Contains(',', StringComparison.Ordinal))
        {
            return false;
        }

        int dotCount = 0;
        foreach (char ch in token)
        {
            if (ch == '.')
            {
                dotCount++;
            }
        }

        return dotCount == 2;
    }

    /// <summary>
    /// Check if JWT token has expired
    /// </summary>
    public static bool IsJWTExpired(string token)
    {
        try
        {
            System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler handler = new();
            // Reads the token without checking its signature. A token with no exp claim, or a
            // string that cannot be read, makes the catch return false.
            System.IdentityModel.Tokens.Jwt.JwtSecurityToken jwt = handler.ReadJwtToken(token);

            DateTime tokenExpires = System.DateTimeOffset.FromUnixTimeSeconds(
                long.Parse(jwt.Claims.First(claim => claim.Type.Equals("exp")).Value)).UtcDateTime;

            // Compares in UTC with no margin; IsJWTLifetimeValid is the check with a buffer.
            return tokenExpires < DateTime.UtcNow;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Get configured validation parameters for JWT
    /// </summary>
    private static TokenValidationParameters GetJWTValidationParameters(IComponentContext componentContext)
    {
        (string issuer, string signingKey) = EnsureJwtSigningMaterial(componentContext);

        // Built from the same stored key and the same encoding as GenerateToken.
        SymmetricSecurityKey securityKey = new(
            System.Text.Encoding.UTF8.GetBytes(signingKey));

        // Audience is checked against the issuer because GenerateToken writes the issuer into both
        // fields; lifetime checking rejects expired tokens.
        return new TokenValidationParameters
        {
            ValidateLifetime = true,
            ValidateAudience = true,
            ValidateIssuer = true,
            ValidIssuer = issuer,
            ValidAudience = issuer,
            IssuerSigningKey = securityKey,
        };
    }

    /// <summary>
    /// Generate an OAuth2 access token with user, scope, and session claims.
    /// The token is signed with the plugin's JWT signing key and includes the sid claim
    /// so session revocation can invalidate it.
    /// </summary>
    public static string GenerateAccessToken(Guid userId, string scope, Guid sid, IComponentContext componentContext, Guid? organizationId = null)
    {
        // Carries the user id, the raw scope string and the session id. GetScopesFromToken and
        // GetSidFromToken find the Scope and Sid claims by name, ignoring case.
        List<System.Security.Claims.Claim> claims =
        [
            new System.Security.Claims.Claim(JWTClaimTypes.Sub.ToString(), userId.ToString()),
            new System.Security.Claims.Claim(JWTClaimTypes.UserId.ToString(), userId.ToString()),
            new System.Security.Claims.Claim("Scope", scope),
            new System.Security.Claims.Claim("Sid", sid.ToString()),
        ];

        // Marks the token as an access token, so GetTokenTypeFromToken can tell it apart from a
        // request token signed with the same key.
        claims.Add(new System.Security.Claims.Claim(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType], JWTTokenTypes.access_token.ToString()));

        AddOrganizationClaim(claims, organizationId);

        DateTime tokenExpirationTime = DateTime.UtcNow;
        // Access tokens expire 60 minutes after now, in UTC; this does not read the lifetimes in
        // _jwtConfig.
        tokenExpirationTime = tokenExpirationTime.AddMinutes(60);

        return GenerateToken(claims, tokenExpirationTime, componentContext);
    }

    /// <summary>
    /// Add optional organization (oid) claim for multi-org access tokens.
    /// </summary>
    public static void AddOrganizationClaim(List<System.Security.Claims.Claim> claims, Guid? organizationId)
    {
        // Null and Guid.Empty both add nothing, so a token without an organization carries no oid
        // claim at all.
        if (organizationId.HasValue && organizationId.Value != Guid.Empty)
        {
            claims.Add(new System.Security.Claims.Claim("oid", organizationId.Value.ToString()));
        }
    }

    /// <summary>
    /// Read optional organization (oid) claim from token.
    /// </summary>
    public static Guid? GetOrganizationId(System.IdentityModel.Tokens.Jwt.JwtSecurityToken jwt)
    {
        Guid oid;
        // Matches the claim name exactly, with case. A missing claim passes null to TryParse,
        // which fails, so missing, unparseable and empty ids all return null.
        if (Guid.TryParse(jwt.Claims.FirstOrDefault(c => string.Equals(c.Type, "oid", StringComparison.Ordinal))?.Value, out oid)
            && oid != Guid.Empty)
        {
            return oid;
        }

        return null;
    }

    /// <summary>
    /// Generate JWT token for request validation
    /// </summary>
    public static string GenerateRequestToken(
        Guid userId,
        IComponentContext componentContext)
    {
        // Request tokens carry only the user id and the Request type marker, with no scope or
        // session.
        List<System.Security.Claims.Claim> claims =
        [
            new System.Security.Claims.Claim(JWTClaimTypes.UserId.ToString(), userId.ToString())
        ];

        claims.Add(new System.Security.Claims.Claim(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType], JWTTokenTypes.request_token.ToString()));

        DateTime tokenExpirationTime = DateTime.UtcNow;
        // Request tokens expire 5 minutes after they are issued.
        tokenExpirationTime = tokenExpirationTime.AddMinutes(5);

        return GenerateToken(claims, tokenExpirationTime, componentContext);
    }

    /// <summary>
    /// Extract claims from JWT token
    /// </summary>
    public static IEnumerable<System.Security.Claims.Claim> GetClaimsFromToken(string token)
    {
        try
        {
            System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler handler = new();
            // No signature or lifetime check is made; the claims of any readable token are
            // returned as they are.
            System.IdentityModel.Tokens.Jwt.JwtSecurityToken jwtToken = handler.ReadJwtToken(token);
            return jwtToken.Claims;
        }
        catch (Exception)
        {
            // A string that cannot be read as a JWT yields an empty sequence rather than an
            // exception.
            return Enumerable.Empty<System.Security.Claims.Claim>();
        }
    }

    /// <summary>
    /// Extract user ID from JWT token
    /// </summary>
    public static Guid GetUserIdFromToken(string token)
    {
        try
        {
            // Takes the first claim, in the token's claim order, whose type equals any of the
            // three names, ignoring case.
            System.Security.Claims.Claim? userIdClaim = GetClaimsFromToken(token)
                .FirstOrDefault(c => string.Equals(c.Type, "sub", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(c.Type, "UserId", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(c.Type, "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", StringComparison.OrdinalIgnoreCase));

            string? userIdValue = userIdClaim?.Value;
            // A missing claim, or a value that is not a GUID, returns Guid.Empty, so callers must
            // treat Guid.Empty as no user.
            if (!string.IsNullOrWhiteSpace(userIdValue) && Guid.TryParse(userIdValue, out Guid userId))
            {
                return userId;
            }

            return Guid.Empty;
        }
        catch (Exception)
        {
            return Guid.Empty;
        }
    }

    /// <summary>
    /// Extract scopes from JWT token
    /// </summary>
    public static List<string> GetScopesFromToken(string token)
    {
        try
        {
            System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler handler = new();
            System.IdentityModel.Tokens.Jwt.JwtSecurityToken jwtToken = handler.ReadJwtToken(token);

            System.Security.Claims.Claim? scopeClaim = jwtToken.Claims
                .FirstOrDefault(c => c.Type.Equals("scope", StringComparison.OrdinalIgnoreCase) ||
                                    c.Type.Equals("scopes", StringComparison.OrdinalIgnoreCase) ||
                                    c.Type.Equals("Scope", StringComparison.OrdinalIgnoreCase));

            string? scopeValue = scopeClaim?.Value;
            // The scope value is lowercased and split on spaces, with empty parts dropped: "Read
            // Write" becomes read and write. A missing or blank claim gives an empty list.
            return string.IsNullOrWhiteSpace(scopeValue) ? [] : [.. scopeValue.ToLower().Split(' ', StringSplitOptions.RemoveEmptyEntries)];
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>
    /// Extract session ID (sid) from JWT token
    /// </summary>
    public static Guid GetSidFromToken(string token)
    {
        try
        {
            // The match ignores case, so the Sid claim written by GenerateAccessToken is found.
            System.Security.Claims.Claim? sidClaim = GetClaimsFromToken(token)
                .FirstOrDefault(c => string.Equals(c.Type, "sid", StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(c.Type, "Sid", StringComparison.OrdinalIgnoreCase));

            string? sidValue = sidClaim?.Value;
            // Missing or non-GUID values return Guid.Empty.
            if (!string.IsNullOrWhiteSpace(sidValue) && Guid.TryParse(sidValue, out Guid sid))
            {
                return sid;
            }

            return Guid.Empty;
        }
        catch (Exception)
        {
            return Guid.Empty;
        }
    }

    /// <summary>
    /// Extract token type from JWT token
    /// </summary>
    public static string GetTokenTypeFromToken(string token)
    {
        try
        {
            // Matches any claim whose type contains the configured type claim name, ignoring case,
            // and returns its value, such as the Access or Request text written when the token was
            // issued. Without such a claim the result is an empty string.
            System.Security.Claims.Claim? tokenTypeClaim = GetClaimsFromToken(token)
                .FirstOrDefault(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType], StringComparison.OrdinalIgnoreCase));

            return tokenTypeClaim?.Value ?? "";
        }
        catch (Exception)
        {
            return "";
        }
    }

}
