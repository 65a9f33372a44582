/*
 * Builds an AuthorizationContext for a request by reading the request principal through
 * ClaimsHelper. It takes the user id, root flag, role ids, scopes, email verification, email, full
 * name, username and entitlements.
 */
using TalteRex.Plugin.Authorization.AccessManager.Models;
using TalteRex.Plugin.Authorization.AccessManager.Helpers;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Plugin.Authorization.AccessManager.Builders;

public static class AuthorizationContextBuilder
{
    public static AuthorizationContext Build(HttpContext httpContext)
    {
        // Without an HttpContext, a default-constructed context is returned and no claims are
        // read.
        if (httpContext == null)
        {
            return new AuthorizationContext();
        }

        var user = httpContext.User;

        return new AuthorizationContext
        {
            UserId = ClaimsHelper.GetUserId(user),
            IsRoot = ClaimsHelper.GetIsRootUser(user),
            RoleIds = ClaimsHelper.GetRoleIds(user),
            Scopes = ClaimsHelper.GetScopes(user),
            IsVerified = ClaimsHelper.GetIsEmailVerified(user),
            Email = ClaimsHelper.GetEmail(user),
            Fullname = ClaimsHelper.GetFullname(user),
            Username = ClaimsHelper.GetUsername(user),
            Entitlements = ClaimsHelper.GetEntitlements(user)
        };
    }
}
