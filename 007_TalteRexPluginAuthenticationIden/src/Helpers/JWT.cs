/*
 * Issues and checks the identity plugin's HMAC-SHA256 signed tokens: access, refresh,
 * verification, password-reset, change-email and MFA challenge tokens. Every token carries its kind
 * in the claim named by TalteRexJWTClaims (Typ); a refresh token expires with its session row, the
 * others a fixed lifetime after the time the caller passes. The issuer comes from the plugin's configuration and the signing key from its secrets; a blank value is
 * generated once and stored, so tokens stay valid across restarts. The readers (GetUserId,
 * GetSid, GetTokenType, IsJWTExpired) only decode a token; IsJWTValid is the signature check.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Plugin.Authentication.Identity.Extensions;

namespace TalteRex.Plugin.Authentication.Identity.Helpers;

public static class JWT
{
    private const string PluginCode = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY";
    private const string UsersKey = "OBROVIK_PROVIDER_AUTHENTICATION_USERS";
    private const string RolesKey = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES";

    private static readonly TimeSpan AccessLifetime = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan VerifyLifetime = TimeSpan.FromDays(1);
    private static readonly TimeSpan ForgotPasswordLifetime = TimeSpan.FromMinutes(60);
    private static readonly TimeSpan ChangeEmailLifetime = TimeSpan.FromMinutes(60);
    private static readonly TimeSpan MfaChallengeLifetime = TimeSpan.FromMinutes(5);

    private static string TypeClaim => TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType];

    /// <summary>
    /// The claims of a signed-in session, used both in the access token and for the cookie
    /// principal: the user id (as Sub, UserId, Id and name identifier), name, email, the role ids
    /// joined by commas, session id, token kind, root flag, entitlements and the active organization.
    /// </summary>
    public static List<Claim> GenerateAccessJWTClaims(Dictionary<string, object> jwtData, Guid sid)
    {
        var user = jwtData.GetValueOrDefault(UsersKey) as Dictionary<string, object> ?? new Dictionary<string, object>();
        string userId = user.GetValueOrDefault("Id")?.ToString() ?? "";
        var claims = new List<Claim>
        {
            new(JWTClaimTypes.Sub.ToString(), userId),
            new(JWTClaimTypes.UserId.ToString(), userId),
            new(JWTClaimTypes.Id.ToString(), userId),
            new(ClaimTypes.NameIdentifier, userId),
            new(ClaimTypes.Name, user.GetValueOrDefault("Username")?.ToString() ?? ""),
            new(ClaimTypes.Email, user.GetValueOrDefault("Email")?.ToString() ?? ""),
            new(JWTClaimTypes.EmailVerified.ToString(), user.GetValueOrDefault("EmailVerified")?.ToString() ?? "False"),
            new(ClaimTypes.Sid, sid.ToString()),
            new(TypeClaim, JWTTokenTypes.access_token.ToString()),
            new(JWTClaimTypes.IsRoot.ToString(), jwtData.GetValueOrDefault("IsRoot")?.ToString() ?? "False"),
            new(JWTClaimTypes.Entitlements.ToString(), jwtData.GetValueOrDefault("Entitlements")?.ToString() ?? ""),
        };
        string roleIds = string.Join(",", RoleIds(jwtData));
        if (roleIds.Length > 0)
        {
            claims.Add(new Claim(ClaimTypes.Role, roleIds));
        }
        if (jwtData.GetValueOrDefault("Organization") is { } organization)
        {
            claims.Add(new Claim(JWTClaimTypes.OrganizationId.ToString(), organization.ToString()!));
        }
        return claims;
    }

    public static string GenerateAccessJWT(Dictionary<string, object> jwtData, Guid sid, IComponentContext componentContext)
        => GenerateToken(GenerateAccessJWTClaims(jwtData, sid), DateTime.UtcNow.Add(AccessLifetime), componentContext);

    /// <summary>The refresh token names the user, the session and the organization; it expires when
    /// its stored session row does.</summary>
    public static string GenerateRefreshJWT(Dictionary<string, object> jwtData, Guid sid, DateTime expiresOn, IComponentContext componentContext)
    {
        string userId = UserIdOf(jwtData);
        var claims = new List<Claim>
        {
            new(JWTClaimTypes.Sub.ToString(), userId),
            new(JWTClaimTypes.UserId.ToString(), userId),
            new(ClaimTypes.Sid, sid.ToString()),
            new(TypeClaim, JWTTokenTypes.refresh_token.ToString()),
        };
        if (jwtData.GetValueOrDefault("Organization") is { } organization)
        {
            claims.Add(new Claim(JWTClaimTypes.OrganizationId.ToString(), organization.ToString()!));
        }
        return GenerateToken(claims, expiresOn, componentContext);
    }

    /// <summary>The verification token names the user as its audience and carries the unique
    /// string stored with the user's verification token row.</summary>
    public static string GenerateVerificationJWT(Dictionary<string, object> jwtData, Guid uniqueString, DateTime issuedOn, IComponentContext componentContext)
        => GenerateToken(new List<Claim>
        {
            new(JWTClaimTypes.Audience.ToString(), UserIdOf(jwtData)),
            new(JWTClaimTypes.UniqueString.ToString(), uniqueString.ToString()),
            new(TypeClaim, JWTTokenTypes.verify_token.ToString()),
        }, issuedOn.Add(VerifyLifetime), componentContext);

    public static string GenerateForgotPasswordJWT(Dictionary<string, object> jwtData, Guid jti, DateTime issuedOn, IComponentContext componentContext)
        => GenerateToken(new List<Claim>
        {
            new(JWTClaimTypes.Id.ToString(), UserIdOf(jwtData)),
            new(TypeClaim, JWTTokenTypes.reset_password_token.ToString()),
            new(JWTClaimTypes.Jti.ToString(), jti.ToString()),
        }, issuedOn.Add(ForgotPasswordLifetime), componentContext);

    /// <summary>The change-email token also carries the new address in its Email claim.</summary>
    public static string GenerateChangeEmailJWT(Dictionary<string, object> jwtData, string email, Guid jti, DateTime issuedOn, IComponentContext componentContext)
        => GenerateToken(new List<Claim>
        {
            new(JWTClaimTypes.Id.ToString(), UserIdOf(jwtData)),
            new(TypeClaim, JWTTokenTypes.change_email_token.ToString()),
            new(JWTClaimTypes.Jti.ToString(), jti.ToString()),
            new(JWTClaimTypes.Email.ToString(), email ?? ""),
        }, issuedOn.Add(ChangeEmailLifetime), componentContext);

    public static string GenerateMfaChallengeJWT(Guid userId, Guid sid, IComponentContext componentContext)
        => GenerateToken(new List<Claim>
        {
            new(JWTClaimTypes.UserId.ToString(), userId.ToString()),
            new(ClaimTypes.Sid, sid.ToString()),
            new(TypeClaim, JWTTokenTypes.mfa_challenge_token.ToString()),
        }, DateTime.UtcNow.Add(MfaChallengeLifetime), componentContext);

    /// <summary>Checks the signature, issuer and lifetime against this instance's signing key.</summary>
    public static bool IsJWTValid(string token, IComponentContext componentContext)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }
            var (issuer, key) = SigningMaterial(componentContext);
            new JwtSecurityTokenHandler().ValidateToken(token, new TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidIssuer = issuer,
                ValidateAudience = true,
                ValidAudience = issuer,
                ValidateLifetime = true,
                ClockSkew = TimeSpan.Zero,
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)),
            }, out _);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>True for a readable token of the refresh kind.</summary>
    public static bool IsRefreshCookieValid(string token, IComponentContext componentContext)
        => GetTokenType(token) == JWTTokenTypes.refresh_token.ToString();

    /// <summary>True only for a readable token whose expiry has passed.</summary>
    public static bool IsJWTExpired(string token)
    {
        var expires = ExpiresOn(token);
        return expires != null && expires < DateTime.UtcNow;
    }

    /// <summary>True while more than the given minutes remain before the token expires.</summary>
    public static bool IsJWTLifetimeValid(string token, double minutes)
    {
        var expires = ExpiresOn(token);
        return expires != null && (expires.Value - DateTime.UtcNow).TotalMinutes > minutes;
    }

    public static string GetTokenType(string token) => ClaimOf(token, TypeClaim) ?? "";

    /// <summary>The user id of a token (UserId, else Id, else Audience), or Guid.Empty.</summary>
    public static Guid GetUserId(string token)
    {
        string? value = ClaimOf(token, JWTClaimTypes.UserId.ToString())
            ?? ClaimOf(token, JWTClaimTypes.Id.ToString())
            ?? ClaimOf(token, JWTClaimTypes.Audience.ToString());
        return Guid.TryParse(value, out var id) ? id : Guid.Empty;
    }

    public static Guid GetSid(string token)
        => Guid.TryParse(ClaimOf(token, ClaimTypes.Sid), out var sid) ? sid : Guid.Empty;

    private static string GenerateToken(List<Claim> claims, DateTime expires, IComponentContext componentContext)
    {
        var (issuer, key) = SigningMaterial(componentContext);
        var credentials = new SigningCredentials(new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256);
        var token = new JwtSecurityToken(issuer, issuer, claims, notBefore: DateTime.UtcNow.AddSeconds(-1), expires: expires, signingCredentials: credentials);
        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    /// <summary>
    /// Reads the issuer from the plugin's configuration and the signing key from its secrets, writing
    /// a default issuer and a random key the first time either is blank.
    /// </summary>
    private static (string Issuer, string Key) SigningMaterial(IComponentContext componentContext)
    {
        var configuration = OBROVIKConfiguration.Get().Identity();
        string issuer = componentContext.Config.GetConfig(PluginCode, configuration.JwtTokenIssuer)
            .ConfigureAwait(false).GetAwaiter().GetResult()?.ToString() ?? "";
        if (string.IsNullOrWhiteSpace(issuer))
        {
            issuer = configuration.DefaultJwtTokenIssuer;
            componentContext.Config.SetConfig(PluginCode, configuration.JwtTokenIssuer, issuer)
                .ConfigureAwait(false).GetAwaiter().GetResult();
        }

        string key = componentContext.Config.GetSecret(PluginCode, configuration.JwtTokenSecretKey)
            .ConfigureAwait(false).GetAwaiter().GetResult()?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(key))
        {
            key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48));
            componentContext.Config.SetSecret(PluginCode, configuration.JwtTokenSecretKey, key)
                .ConfigureAwait(false).GetAwaiter().GetResult();
        }
        return (issuer, key);
    }

    private static string UserIdOf(Dictionary<string, object> jwtData)
        => (jwtData.GetValueOrDefault(UsersKey) as Dictionary<string, object>)?.GetValueOrDefault("Id")?.ToString() ?? "";

    private static IEnumerable<string> RoleIds(Dictionary<string, object> jwtData)
    {
        if (jwtData.GetValueOrDefault(RolesKey) is not System.Collections.IEnumerable roles)
        {
            yield break;
        }
        foreach (var role in roles)
        {
            if (role is Dictionary<string, object> row && row.GetValueOrDefault("Id") is { } id)
            {
                yield return id.ToString()!;
            }
        }
    }

    private static JwtSecurityToken? Read(string token)
    {
        try
        {
            return string.IsNullOrWhiteSpace(token) ? null : new JwtSecurityTokenHandler().ReadJwtToken(token);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string? ClaimOf(string token, string type) => Read(token)?.Claims.FirstOrDefault(c => c.Type == type)?.Value;

    private static DateTime? ExpiresOn(string token)
    {
        var jwt = Read(token);
        return jwt == null || jwt.Payload.Expiration == null ? null : jwt.ValidTo;
    }
}
