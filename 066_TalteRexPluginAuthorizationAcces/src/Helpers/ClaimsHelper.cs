using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using TalteRex.Abstractions.Providers.Authentication;

namespace TalteRex.Plugin.Authorization.AccessManager.Helpers;

public class ClaimsHelper
{
    /// <summary>
    /// Gets the user ID from claims.
    /// </summary>
    /// <param name="user"></param>
    /// <returns></returns>
    public static Guid GetUserId(ClaimsPrincipal user)
    {
        if (user == null)
        {
            return Guid.Empty;
        }

        var claim = user.Claims.FirstOrDefault(c => c.Type == JWTClaimTypes.UserId.ToString());

        return Guid.TryParse(claim?.Value, out var id) ? id : Guid.Empty;
    }

    /// <summary>
    /// Gets the root user status from claims.
    /// </summary>
    /// <param name="user"></param>
    /// <returns></returns>
    public static bool GetIsRootUser(ClaimsPrincipal user)
    {
        var claim = user.Claims.FirstOrDefault(c => c.Type == JWTClaimTypes.IsRoot.ToString());

        return claim != null && bool.TryParse(claim.Value, out var isRoot) && isRoot;
    }

    /// <summary>
    /// Gets the role IDs from claims.
    /// </summary>
    /// <param name="user"></param>
    /// <returns></returns>
    public static List<Guid> GetRoleIds(ClaimsPrincipal user)
    {
        var claim = user.Claims.FirstOrDefault(c => c.Type == ClaimTypes.Role);

        if (string.IsNullOrWhiteSpace(claim?.Value))
        {
            return new List<Guid>();
        }

        return claim.Value
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(v => Guid.TryParse(v, out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .ToList();
    }

    /// <summary>
    /// Gets the scopes from claims.
    /// </summary>
    /// <param name="user"></param>
    /// <returns></returns>
    public static List<string> GetScopes(ClaimsPrincipal user)
    {
        var claim = user.Claims.FirstOrDefault(c =>
            c.Type.Contains("scope", StringComparison.OrdinalIgnoreCase));

        if (string.IsNullOrWhiteSpace(claim?.Value))
        {
            return new List<string>();
        }

        return claim.Value
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.ToLowerInvariant())
            .ToList();
    }

    /// <summary>
    /// Gets the email verification status from claims.
    /// </summary>
    /// <param name="user"></param>
    /// <returns></returns>
    public static bool GetIsEmailVerified(ClaimsPrincipal user)
    {
        var claim = user.Claims.FirstOrDefault(c =>
            c.Type.Equals("EmailVerified", StringComparison.OrdinalIgnoreCase));

        return claim != null && bool.TryParse(claim.Value, out var verified) && verified;
    }

    /// <summary>
    /// Gets the email from claims.
    /// </summary>
    /// <param name="user"></param>
    /// <returns></returns>
    public static string GetEmail(ClaimsPrincipal user)
    {
        var claim = user.Claims.FirstOrDefault(c => c.Type.Contains("emailaddress"));

        return claim?.Value ?? string.Empty;
    }

    /// <summary>
    /// Gets the full name from claims.
    /// </summary>
    /// <param name="user"></param>
    /// <returns></returns>
    public static string GetFullname(ClaimsPrincipal user)
    {
        var claim = user.Claims.FirstOrDefault(c => c.Type.Contains("nameidentifier"));

        return claim?.Value ?? string.Empty;
    }

    /// <summary>
    /// Gets the username from claims. The username is stored in the "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name" claim type, which is commonly used for the username in many authentication systems.
    /// </summary>
    /// <param name="user"></param>
    /// <returns></returns>
    public static string GetUsername(ClaimsPrincipal user)
    {
        return user?.Claims.FirstOrDefault(c => 
            c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name")?.Value 
            ?? string.Empty;
    }

    /// <summary>
    /// Gets the entitlements from claims. Entitlements are typically stored in a claim with the type "Entitlements", and the value is a comma-separated list of entitlement IDs.
    /// </summary>
    /// <param name="user"></param>
    /// <returns></returns>
    public static List<Guid> GetEntitlements(ClaimsPrincipal user)
    {
        var claim = user?.Claims.FirstOrDefault(c =>
            c.Type.Equals("Entitlements", StringComparison.OrdinalIgnoreCase));

        if (string.IsNullOrWhiteSpace(claim?.Value))
            return new List<Guid>();

        return claim.Value
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(v => Guid.TryParse(v, out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .ToList();
    }
}
