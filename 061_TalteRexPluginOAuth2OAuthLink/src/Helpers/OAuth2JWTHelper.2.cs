/*
 * Builds, signs and inspects HMAC-SHA256 JSON web tokens for the OAuth2 plugin, and supplies
 * default lifetime and claim settings. Every call that signs or validates first goes through
 * EnsureJwtSigningMaterial, which reads the issuer and secret from plugin configuration and stores
 * defaults on first use, so a token signed earlier verifies later against the same values.
 * GenerateAccessToken and GenerateRequestToken build claims and fixed lifetimes, then pass them to
 * GenerateToken. The lifetime checks and the Get…FromToken readers decode the payload without
 * checking the signature, so only IsJWTValid proves a token was signed here. Every reader turns
 * malformed input into an empty or false result instead of throwing.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Helpers;
using TalteRex.Plugin.OAuth2.OAuthLink.Extensions;

namespace TalteRex.Plugin.OAuth2.OAuthLink.Helpers;

public static class OAuth2JWTHelper
{
    #region Variables
    /// <summary>
    /// One shared instance of default lifetimes and claim lists. Access and verify tokens last 30
    /// minutes, refresh tokens 7 days, and forgot-password and change-email tokens 60 minutes.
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
                // Access tokens carry the user's name, full name, id and email as single values,
                // plus all role ids gathered into one array claim.
                Collection = "Users",
                Attribute = "Username",
                ClaimType = JWTClaimTypes.Username,
                IncludeAs = JWTClaimIncludeTypes.Property
            },
            new JWTClaim
            {
                Collection = "Users",
                Attribute = "Fullname",
                ClaimType = JWTClaimTypes.Fullname,
                IncludeAs = JWTClaimIncludeTypes.Property
            },
            new JWTClaim
            {
                Collection = "Users",
                Attribute = "Id",
                ClaimType = JWTClaimTypes.Id,
                IncludeAs = JWTClaimIncludeTypes.Property
            },
            new JWTClaim
            {
                Collection = "Users",
                Attribute = "Email",
                ClaimType = JWTClaimTypes.Email,
                IncludeAs = JWTClaimIncludeTypes.Property
            }, new JWTClaim
            {
                Collection = "Roles",
                Attribute = "Id",
                ClaimType = JWTClaimTypes.Roles,
                IncludeAs = JWTClaimIncludeTypes.Array
            }
        ],
        RefreshJWTClaims =
        [
            new JWTClaim
            {
                // Refresh, verify and forgot-password tokens carry only the user id; change-email
                // tokens add the email.
                Collection = "Users",
                Attribute = "Id",
                ClaimType = JWTClaimTypes.Id,
                IncludeAs = JWTClaimIncludeTypes.Property
            }
        ],
        VerifyJWTClaims =
        [
            new JWTClaim
            {
                Collection = "Users",
                Attribute = "Id",
                ClaimType = JWTClaimTypes.Id,
                IncludeAs = JWTClaimIncludeTypes.Property
            }
        ],
        ForgotPasswordJWTClaims =
        [
            new JWTClaim
            {
                Collection = "Users",
                Attribute = "Id",
                ClaimType = JWTClaimTypes.Id,
                IncludeAs = JWTClaimIncludeTypes.Property
            }
        ],
        ChangeEmailJWTClaims =
        [
            new JWTClaim
            {
                Collection = "Users",
                Attribute = "Id",
                ClaimType = JWTClaimTypes.Id,
                IncludeAs = JWTClaimIncludeTypes.Property
            },
            new JWTClaim
            {
                Collection = "Users",
                Attribute = "Email",
                ClaimType = JWTClaimTypes.Email,
                IncludeAs = JWTClaimIncludeTypes.Property
            }
        ]
    };
    #endregion

    #region Utility
    /// <summary>
    /// Each call returns a new UserDefinition, but its JWT property always points at the same
    /// _jwtConfig object, so a change made through one definition shows up in all of them.
    /// </summary>
    public static UserDefinition GetUserDefinition()
    {
        return new UserDefinition
        {
            JWT = _jwtConfig
        };
    }

    /// <summary>
    /// Adds the configured amount, in the configured unit, to dateTime. For example, 30 Minutes
    /// from 12:00 gives 12:30. A null setting returns dateTime unchanged, and any unit not matched
    /// below is treated as hours.
    /// </summary>
    public static DateTime LoadJWTExpirationTime(JWTExpirationTime? jwtExpirationTime, DateTime dateTime)
    {
        DateTime expirationTime = dateTime;

        if (jwtExpirationTime is not null)
        {
            expirationTime = jwtExpirationTime.TimeType switch
            {
                JWTExpirationTimeTypes.Seconds => expirationTime.AddSeconds(jwtExpirationTime.Value),
                JWTExpirationTimeTypes.Minutes => expirationTime.AddMinutes(jwtExpirationTime.Value),
                JWTExpirationTimeTypes.Days => expirationTime.AddDays(jwtExpirationTime.Value),
                JWTExpirationTimeTypes.Months => expirationTime.AddMonths(jwtExpirationTime.Value),
                JWTExpirationTimeTypes.Years => expirationTime.AddYears(jwtExpirationTime.Value),
                _ => expirationTime.AddHours(jwtExpirationTime.Value)
            };
        }

        return expirationTime;
    }
    #endregion

    #region Token Generation
    /// <summary>
    /// Returns the issuer and signing secret, creating and storing them when they are missing.
    /// Signing and validation both call this method, so a secret generated during the first
    /// GenerateToken is the one that later validations read back.
    /// </summary>
    private static (string Issuer, string SecretKey) EnsureJwtSigningMaterial(IComponentContext componentContext)
    {
        OAuthLinkPluginOBROVIKConfiguration config =
            Abstractions.Core.PluginOBROVIKConfigurationExtension.Plugin(OBROVIKConfiguration.Get()).OAuthlinkPlugin();

        string issuer = componentContext.Config.GetConfig("OBROVIK_PLUGIN_OAUTH2_OAUTHLINK", config.JwtTokenIssuer)?.ToString() ?? "";
        // A blank or missing issuer is replaced with the default and written back, so later calls
        // skip this branch.
        if (string.IsNullOrWhiteSpace(issuer))
        {
            issuer = config.DefaultJwtTokenIssuer;
            componentContext.Config.SetConfig("OBROVIK_PLUGIN_OAUTH2_OAUTHLINK", config.JwtTokenIssuer, issuer);
        }

        string secretKey = componentContext.Config.GetSecret("OBROVIK_PLUGIN_OAUTH2_OAUTHLINK", config.JwtTokenSecretKey)?.ToString() ?? "";
        // A blank secret is replaced with a random value of length 32 and stored as a secret. From
        // then on every signature depends on the stored value, so changing it makes all existing
        // tokens fail IsJWTValid.
        if (string.IsNullOrWhiteSpace(secretKey))
        {
            secretKey = OAuthLinkPlugin.GenerateRandomSecret(32);
            componentContext.Config.SetSecret("OBROVIK_PLUGIN_OAUTH2_OAUTHLINK", config.JwtTokenSecretKey, secretKey);
        }

        return (issuer, secretKey);
    }

    /// <summary>
    /// Signs the claims with HMAC-SHA256 over the UTF-8 bytes of the secret and returns the compact
    /// header.payload.signature string. The issuer is also used as the audience, which matches what
    /// GetJWTValidationParameters requires.
    /// </summary>
    public static string GenerateToken(List<Claim> claims, DateTime tokenExpiryDate, IComponentContext componentContext)
    {
        (string issuer, string secretKey) = EnsureJwtSigningMaterial(componentContext);

        SymmetricSecurityKey securityKey = new(Encoding.UTF8.GetBytes(secretKey));
        SigningCredentials credentials = new(securityKey, SecurityAlgorithms.HmacSha256);

        JwtSecurityToken token = new(
            issuer,
            issuer,
            claims,
            expires: tokenExpiryDate,
            signingCredentials: credentials
        );

        JwtSecurityTokenHandler tokenHandler = new();
        return tokenHandler.WriteToken(token);
    }

    /// <summary>
    /// Returns true only if more than before minutes remain until exp; the signature isn't checked.
    /// With before = 5, a token that expires in 4 minutes gives false and one that expires in 10
    /// minutes gives true.
    /// </summary>
    public static bool IsJWTLifetimeValid(string token, double before = 5)
    {
        try
        {
            var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
            var jwtToken = tokenHandler.ReadJwtToken(token);

            // Any claim type containing exp enters this branch. First then needs a type that is
            // exactly exp, and if there is none it throws and the catch returns false.
            if (jwtToken != null && jwtToken.Claims != null && jwtToken.Claims.Any(c => c.Type.Contains("exp")))
            {
                long exp = long.Parse(jwtToken.Claims.First(claim => claim.Type.Equals("exp")).Value);
                DateTime expirationTime = DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime;
                DateTime currentUtcTime = DateTime.UtcNow;

                TimeSpan timeDifference = expirationTime - currentUtcTime;

                return timeDifference.TotalMinutes > before;
            }

            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Full check of shape, signature, issuer, audience and lifetime. Returns true only when
    /// ValidateToken succeeds and yields an identity; any validation exception becomes false.
    /// </summary>
    public static bool IsJWTValid(string token, IComponentContext componentContext)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(token) || !LooksLikeJwt(token))
                return false;

            var tokenHandler = new JwtSecurityTokenHandler();
            var principal = tokenHandler.ValidateToken(token, GetJWTValidationParameters(componentContext), out _);
            if (principal.Identity is not null)
                return true;
        }
        catch (Exception)
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Checks shape only: not blank, no spaces or commas, and exactly two dots. The parts aren't
    /// decoded, so a.b.c passes while a.b and a.b.c.d fail.
    /// </summary>
    public static bool LooksLikeJwt(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return false;

        if (token.Contains(' ', StringComparison.Ordinal) || token.Contains(',', StringComparison.Ordinal))
            return false;

        int dots = 0;
        foreach (char c in token)
        {
            if (c == '.')
                dots++;
        }

        return dots == 2;
    }

    /// <summary>
    /// True when exp is already in the past. An unreadable token, or one without exp, also gives
    /// false, so false on its own doesn't mean the token is usable.
    /// </summary>
    public static bool IsJWTExpired(string token)
    {
        try
        {
            var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
            var jwtToken = tokenHandler.ReadJwtToken(token);

            long exp = long.Parse(jwtToken.Claims.First(claim => claim.Type.Equals("exp")).Value);
            DateTime expirationTime = DateTimeOffset.FromUnixTimeSeconds(exp).UtcDateTime;
            DateTime currentUtcTime = DateTime.UtcNow;

            return expirationTime < currentUtcTime;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the same issuer and secret as signing, requires the issuer as both issuer and audience,
    /// and checks the lifetime.
    /// </summary>
    private static TokenValidationParameters GetJWTValidationParameters(IComponentContext componentContext)
    {
        (string issuer, string secretKey) = EnsureJwtSigningMaterial(componentContext);

        SymmetricSecurityKey securityKey = new(Encoding.UTF8.GetBytes(secretKey));

        return new TokenValidationParameters
        {
            ValidateLifetime = true,
            ValidateAudience = true,
            ValidateIssuer = true,
            ValidIssuer = issuer,
            ValidAudience = issuer,
            IssuerSigningKey = securityKey
        };
    }
    #endregion

    #region Token Helpers
    // OAuth2 specific token helper methods
    
    public static string GenerateAccessToken(Guid userId, string scope, Guid sid, IComponentContext componentContext)
    {
        // The scope is stored as one raw string; GetScopesFromToken later splits it on spaces.
        List<Claim> claims =
        [
            new Claim(JWTClaimTypes.Id.ToString(), userId.ToString()),
            new Claim("Scope", scope),
            new Claim("Sid", sid.ToString()),
            new Claim(TalteRexJWTClaims.Claims[JWTClaimTypes.TokenType], JWTTokenTypes.Access.ToString())
        ];
        
        // The lifetime is fixed at 60 minutes from now in UTC; _jwtConfig's access setting isn't
        // used here.
        DateTime expireTime = DateTime.UtcNow;
        expireTime = expireTime.AddMinutes(60);
        
        return GenerateToken(claims, expireTime, componentContext);
    }

    public static string GenerateRequestToken(Guid userId, IComponentContext componentContext)
    {
        List<Claim> claims =
        [
            new Claim(JWTClaimTypes.Id.ToString(), userId.ToString()),
            new Claim(TalteRexJWTClaims.Claims[JWTClaimTypes.TokenType], JWTTokenTypes.Request.ToString())
        ];
        
        // Request tokens expire 5 minutes from now in UTC and carry only the user id and the
        // Request type.
        DateTime expireTime = DateTime.UtcNow;
        expireTime = expireTime.AddMinutes(5);
        
        return GenerateToken(claims, expireTime, componentContext);
    }
    
    /// <summary>
    /// Decodes the payload without checking the signature; a malformed token yields an empty
    /// sequence instead of an exception.
    /// </summary>
    public static IEnumerable<Claim> GetClaimsFromToken(string token)
    {
        try
        {
            JwtSecurityTokenHandler handler = new();
            JwtSecurityToken jwtToken = handler.ReadJwtToken(token);
            return jwtToken.Claims;
        }
        catch (Exception)
        {
            return Enumerable.Empty<Claim>();
        }
    }
    
    /// <summary>
    /// Takes the first claim named sub, UserId or the name-identifier URI, compared without regard
    /// to case, and parses it as a GUID. Guid.Empty means there was no such claim or its value
    /// wasn't a GUID.
    /// </summary>
    public static Guid GetUserIdFromToken(string token)
    {
        try
        {
            var claims = GetClaimsFromToken(token);
            var userIdClaim = claims.FirstOrDefault(c => 
                string.Equals(c.Type, "sub", StringComparison.OrdinalIgnoreCase) || 
                string.Equals(c.Type, JWTClaimTypes.Id.ToString(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.Type, "UserId", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.Type, "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", StringComparison.OrdinalIgnoreCase))?.Value;
            
            if (!string.IsNullOrWhiteSpace(userIdClaim) && Guid.TryParse(userIdClaim, out var userId))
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
    /// Reads the first scope-like claim, lower-cases it and splits it on spaces. For example, "Read
    /// Write" gives [read, write]; the empty entry from the double space is dropped. No claim or
    /// any error gives an empty list.
    /// </summary>
    public static List<string> GetScopesFromToken(string token)
    {
        try
        {
            var handler = new JwtSecurityTokenHandler();
            var jwtToken = handler.ReadJwtToken(token);
            var scopeClaim = jwtToken.Claims.FirstOrDefault(c => 
                c.Type.Equals("scope", StringComparison.OrdinalIgnoreCase) || 
                c.Type.Equals("scopes", StringComparison.OrdinalIgnoreCase) || 
                c.Type.Equals("Scope", StringComparison.OrdinalIgnoreCase))?.Value;
            
            if (string.IsNullOrWhiteSpace(scopeClaim))
            {
                return new List<string>();
            }
            
            return scopeClaim.ToLower().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        }
        catch (Exception)
        {
            return new List<string>();
        }
    }
    
    /// <summary>
    /// Same pattern as GetUserIdFromToken, applied to the sid claim.
    /// </summary>
    public static Guid GetSidFromToken(string token)
    {
        try
        {
            var claims = GetClaimsFromToken(token);
            var sidClaim = claims.FirstOrDefault(c => 
                string.Equals(c.Type, "sid", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(c.Type, "Sid", StringComparison.OrdinalIgnoreCase))?.Value;
            
            if (!string.IsNullOrWhiteSpace(sidClaim) && Guid.TryParse(sidClaim, out var sid))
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
    /// Matches the first claim whose type contains the workspace token-type name, ignoring case,
    /// and returns its value, such as the Access or Request type written by the generators. Returns
    /// an empty string if none matches.
    /// </summary>
    public static string GetTokenTypeFromToken(string token)
    {
        try
        {
            var claims = GetClaimsFromToken(token);
            var tokenTypeClaim = claims.FirstOrDefault(c => c.Type.Contains(TalteRexJWTClaims.Claims[JWTClaimTypes.TokenType], StringComparison.OrdinalIgnoreCase))?.Value ?? "";
            return tokenTypeClaim;
        }
        catch (Exception)
        {
            return "";
        }
    }
    #endregion
}
