/*
 * Builds the per-request IUserContext from the authenticated user and the action dispatcher, and
 * stores it in HttpContext.Items under "UserContext", the key the core controller reads. Attach
 * keeps the first context stored, so repeated calls in one request reuse it.
 */
using System.Security.Claims;
using TalteRex.Abstractions.Core;
using TalteRex.Core.Internal;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace TalteRex.Core.Filters;

public static class UserContextFactory
{
    public static IUserContext Create(HttpContext httpContext)
    {
        // Extract UserId from claims
        var userIdClaim = httpContext.User.Claims.FirstOrDefault(c => c.Type == "Sub")?.Value;
        Guid? userId = null;
        if (!string.IsNullOrEmpty(userIdClaim) && Guid.TryParse(userIdClaim, out var parsedUserId))
        {
            userId = parsedUserId;
        }

        var actionDispatcher = httpContext.RequestServices.GetRequiredService<ICoreActionDispatcher>();
        return new UserContext(userId, actionDispatcher);
    }

    public static void Attach(HttpContext httpContext)
    {
        if (httpContext.Items.ContainsKey("UserContext"))
        {
            return;
        }

        httpContext.Items["UserContext"] = Create(httpContext);
    }

    public static bool TryGet(HttpContext httpContext, out IUserContext userContext)
    {
        if (httpContext.Items.TryGetValue("UserContext", out var value)
            && value is IUserContext context)
        {
            userContext = context;
            return true;
        }

        userContext = null;
        return false;
    }
}
