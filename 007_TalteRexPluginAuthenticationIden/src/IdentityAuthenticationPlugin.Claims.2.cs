/*
 * Reads identity facts from a ClaimsPrincipal and wraps each in a success APIResult, removes
 * expired refresh tokens, and keeps audit and identity records for sign-in. When a claim is
 * absent, the claim readers return defaults such as Guid.Empty, false, an empty list or an empty
 * string. GetClaimByPolicyAttribute hands some attribute names to the dedicated readers.
 * CleanOldSessions reads every token row, collects the ids of refresh tokens past their expiry and
 * deletes them in one action. RecordAuthEventAsync writes one audit row holding only the non-blank
 * fields, and the identity helpers go through EnsureIdentityAsync.
 */
using System.Security.Claims;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin
    : TalteRexPluginBase,
        IAuthenticationProviderPlugin
{
    /// <summary>
    /// Removes expired refresh tokens from the user tokens table.
    /// </summary>
    public async Task CleanOldSessions()
    {
        try
        {
            // Every token row is loaded without a filter; a failed read ends the cleanup quietly.
            var tokensResult = await GetRecordsActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS"
            );
            if (!tokensResult.Success)
                return;

            // Data that is not a list of dictionaries is treated as no tokens.
            var tokens = tokensResult.Data as List<Dictionary<string, dynamic?>> ?? [];
            var expiredIds = new List<Guid>();

            foreach (var token in tokens)
            {
                // Only refresh tokens that have an expiry field are considered; other token types
                // are kept whatever their expiry.
                if (
                    token.ContainsKey("TokenExpireOn")
                    && token.ContainsKey("TokenType")
                    && token["TokenType"]
                        == TalteRexTokenTypesConstant.RefreshToken
                )
                {
                    // Expiry is compared with local time, and a value that does not parse is kept:
                    // a refresh token that expired an hour ago is collected, while one with an
                    // unreadable date stays.
                    if (
                        DateTime.TryParse(
                            token["TokenExpireOn"]?.ToString(),
                            out DateTime expiry
                        )
                        && expiry < DateTime.Now
                    )
                    {
                        // Rows whose Id is not a Guid are skipped, so they are never deleted.
                        if (Guid.TryParse(token["Id"]?.ToString(), out Guid id))
                        {
                            expiredIds.Add(id);
                        }
                    }
                }
            }

            // All expired ids go in a single delete action, none is sent when nothing expired, and
            // the delete result is not checked.
            if (expiredIds.Count > 0)
            {
                var removeAction = new TalteRexComponentActionRequest
                {
                    Action = Actions
                        .Get()
                        .Provider()
                        .Database()
                        .DeleteRecordsByIds,
                    Data = new DeleteRecordsByIdsModel
                    {
                        Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS",
                        Ids = expiredIds,
                    },
                };
                await _componentContext.Actions.RunAction(removeAction);
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so callers never see a cleanup failure.
            _logger.LogError(ex, "Error cleaning old sessions");
        }
    }

    public APIResult GetUserId(ClaimsPrincipal user)
    {
        // Guid.Empty is returned when there is no id claim; a claim that is present but not a Guid
        // makes Guid.Parse throw.
        var userId = Guid.Empty;
        if (user.HasClaim(c => c.Type == JWTClaimTypes.Id.ToString()))
        {
            userId = Guid.Parse(
                user.Claims.First(c => c.Type == JWTClaimTypes.Id.ToString()).Value
                    ?? ""
            );
        }
        return SuccessCodes
            .Get()
            .Authentication()
            .USER_ID_LOADED.GetAPIResult(userId);
    }

    public APIResult GetRoleIds(ClaimsPrincipal User)
    {
        var ids = new List<Guid>();
        if (
            User.HasClaim(c =>
                c.Type == System.Security.Claims.ClaimTypes.Role
            )
        )
        {
            // Only the first role claim is read, and its value is a comma-separated list of Guids:
            // two entries give two ids, and any entry that does not parse throws.
            var claims = User
                .Claims
                .First(c => c.Type == System.Security.Claims.ClaimTypes.Role)
                ?.Value;
            if (!string.IsNullOrWhiteSpace(claims))
            {
                ids = claims.Split(",").Select(x => Guid.Parse(x)).ToList();
            }
        }
        return SuccessCodes
            .Get()
            .IdentityAuthentication()
            .ROLES_LOADED.GetAPIResult(ids);
    }

    public APIResult GetIsEmailVerified(ClaimsPrincipal User)
    {
        bool result = false;

        // A missing claim, or a value that is neither true nor false, leaves the result false.
        var verifiedClaim = User.Claims.FirstOrDefault(c => c.Type == "EmailVerified");
        if (verifiedClaim != null && bool.TryParse(verifiedClaim.Value, out var parsed))
        {
            result = parsed;
        }

        return SuccessCodes
            .Get()
            .Authentication()
            .IS_EMAIL_VERIFIED_LOADED.GetAPIResult(result);
    }

    public APIResult GetClaimByPolicyAttribute(ClaimsPrincipal User, string attribute)
    {
        Claim? result = null;
        // Attributes match case-insensitively; the first three cases match claim types by suffix
        // or substring, and fullname reads the nameidentifier claim.
        switch (attribute.ToLower())
        {
            case "username":
                var name = User.Claims.FirstOrDefault(c => c.Type.EndsWith("claims/name"));
                if (name != null)
                    result = name;
                break;
            case "email":
                var email = User.Claims.FirstOrDefault(c =>
                    c.Type.Contains("emailaddress")
                );
                if (email != null)
                    result = email;
                break;
            case "fullname":
                var nameIdentifier = User.Claims.FirstOrDefault(c =>
                    c.Type.Contains("nameidentifier")
                );
                if (nameIdentifier != null)
                    result = nameIdentifier;
                break;
            // These four cases return the dedicated reader's result, so their payload is a Guid,
            // bool or list rather than a string.
            case "userid":
                return GetUserId(User);
            case "isverified":
                return GetIsEmailVerified(User);
            case "isroot":
                return GetIsRootUser(User);
            case "role":
                return GetRoleIds(User);
            default:
                // Any other attribute must equal a claim type exactly, ignoring case.
                var claim = User.Claims.FirstOrDefault(c =>
                    c.Type.ToLower() == attribute.ToLower()
                );
                if (claim != null)
                    result = claim;

                break;
        }

        // A missing claim yields an empty string, not an error.
        return SuccessCodes
            .Get()
            .Authentication()
            .CLAIM_LOADED.GetAPIResult(result?.Value ?? "");
    }

    public APIResult GetScopes(ClaimsPrincipal User)
    {
        var ids = new List<string>();
        // The first claim whose type contains Scope is lowercased and split on single spaces, so
        // "Read Write" gives read and write.
        if (User.HasClaim(c => c.Type.Contains("Scope")))
        {
            var claims = User.Claims.First(c => c.Type.Contains("Scope"))?.Value;
            if (!string.IsNullOrWhiteSpace(claims))
            {
                ids = claims.ToLower().Split(" ").ToList();
            }
        }
        return SuccessCodes
            .Get()
            .Authentication()
            .SCOPES_LOADED.GetAPIResult(ids);
    }

    public APIResult GetIsRootUser(ClaimsPrincipal User)
    {
        bool result = false;

        if (User.HasClaim(c => c.Type == JWTClaimTypes.IsRoot.ToString()))
        {
            var isRootClaim = User.Claims.First(c =>
                c.Type == JWTClaimTypes.IsRoot.ToString()
            );
            // A blank value stays false; a non-blank value that is not true or false makes
            // bool.Parse throw.
            if (!string.IsNullOrWhiteSpace(isRootClaim?.Value))
            {
                result = bool.Parse(isRootClaim?.Value ?? "false");
            }
        }

        return SuccessCodes
            .Get()
            .Authentication()
            .IS_ROOT_USER_LOADED.GetAPIResult(result);
    }

    /// <summary>
    /// Records an authentication security event for audit purposes.
    /// Failures are swallowed so that a database hiccup never breaks sign-in.
    /// </summary>
    private async Task RecordAuthEventAsync(
        string eventType,
        bool success,
        Guid? userId = null,
        string? identifier = null,
        HttpContext? httpContext = null,
        string? additionalInfo = null
    )
    {
        try
        {
            // IP and user agent come out empty when no HTTP context is given.
            var ipAddress = GetClientIp(httpContext);
            var userAgent = httpContext?.Request.Headers["User-Agent"].ToString() ?? "";

            var data = new Dictionary<string, object?>
            {
                { "EventType", eventType },
                { "Success", success },
            };
            // Guid.Empty counts as no user, and each blank optional value is left out, so a row
            // always holds EventType and Success plus whichever optional fields are non-blank.
            if (userId.HasValue && userId.Value != Guid.Empty)
                data["UserId"] = userId.Value;
            if (!string.IsNullOrWhiteSpace(identifier))
                data["Identifier"] = identifier;
            if (!string.IsNullOrWhiteSpace(ipAddress))
                data["IpAddress"] = ipAddress;
            if (!string.IsNullOrWhiteSpace(userAgent))
                data["UserAgent"] = userAgent;
            if (!string.IsNullOrWhiteSpace(additionalInfo))
                data["AdditionalInfo"] = additionalInfo;

            // The insert result is not checked, and any exception is logged as a warning so a
            // failed audit write never reaches the caller.
            await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_AUTH_AUDIT_LOG", data);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to record auth audit event {EventType}",
                eventType
            );
        }
    }

    /// <summary>
    /// Ensures the local (email/password) identity row exists for a user, using
    /// the user Id as the provider subject. Idempotent.
    /// </summary>
    private Task EnsureLocalIdentityAsync(Guid userId)
    {
        // The user's own id, as a string, serves as the subject for the local provider.
        return EnsureIdentityAsync(userId, LocalIdentityProvider, userId.ToString());
    }

    /// <summary>
    /// Computes a lightweight device fingerprint from the User-Agent, truncated
    /// to 250 characters.
    /// </summary>
    private static string ComputeDeviceFingerprint(HttpContext? httpContext)
    {
        var userAgent = httpContext?.Request.Headers["User-Agent"].ToString() ?? "";
        // A missing or blank User-Agent gives the fixed fingerprint unknown, so all such requests
        // share one device marker.
        if (string.IsNullOrWhiteSpace(userAgent))
            return "unknown";
        // A 300-character User-Agent keeps its first 250 characters; one of 250 or fewer passes
        // through unchanged.
        return userAgent.Length <= 250 ? userAgent : userAgent.Substring(0, 250);
    }

    /// <summary>
    /// Records a "known device" marker for this user the first time their account
    /// signs in from this device. Uses EnsureIdentityAsync so the marker is
    /// idempotent.
    /// </summary>
    private async Task<bool> CheckAndRecordDeviceAsync(
        Guid userId,
        HttpContext? httpContext
    )
    {
        try
        {
            var fingerprint = ComputeDeviceFingerprint(httpContext);

            var result = await EnsureIdentityAsync(
                userId,
                UserIdentityProviderConstant.Device,
                fingerprint
            );

            // True only when EnsureIdentityAsync reports a newly created identity for this
            // fingerprint; any other code returns false.
            return result.Code == AuthenticationSuccessCode.AUTH_USER_IDENTITY_CREATED.ToInt();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to record device identity for user {UserId}",
                userId
            );
            // On an exception the device is reported as not new instead of failing the caller.
            return false;
        }
    }
}
