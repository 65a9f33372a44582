/*
 * Runs a registered action for an HTTP request on behalf of the request's user context.
 * InvokeAsync attaches and fetches that context first. For bindings whose AuthMode is OAuth2 in
 * any letter case, EnforceOAuth2Async then checks the bearer token by running the provider's JWT
 * verify action through the same context. Only after that check passes are the request inputs
 * mapped into action data and the target action run.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.OAuth2;
using TalteRex.Core.Filters;

namespace TalteRex.Core.Protocols;

internal sealed class ActionBindingInvoker
{
    public async Task<APIResult> InvokeAsync(
        HttpContext httpContext,
        RegisteredActionBinding registered,
        CancellationToken cancellationToken = default)
    {
        // Attach must run before TryGet; if no context results, a failed APIResult is returned
        // without touching the response.
        UserContextFactory.Attach(httpContext);
        if (!UserContextFactory.TryGet(httpContext, out var userContext) || userContext == null)
        {
            return new APIResult
            {
                Success = false,
                Message = "User context not available",
            };
        }

        if (string.Equals(registered.Binding.AuthMode, "OAuth2", StringComparison.OrdinalIgnoreCase))
        {
            var authFailure = await EnforceOAuth2Async(httpContext, userContext);
            if (authFailure != null)
            {
                // On auth failure the 401 JSON body is written here and the same result is
                // returned, so the response has already been written when the caller receives it.
                httpContext.Response.StatusCode = StatusCodes.Status401Unauthorized;
                httpContext.Response.ContentType = "application/json";
                await httpContext.Response.WriteAsJsonAsync(authFailure, cancellationToken);
                return authFailure;
            }
        }

        var actionData = ActionBindingInputMapper.BuildActionData(httpContext, registered);
        var actionRequest = new TalteRexComponentActionRequest
        {
            Action = registered.ActionName,
            Data = actionData,
        };
        return await userContext.RunAction(actionRequest);
    }

    private static async Task<APIResult?> EnforceOAuth2Async(HttpContext httpContext, IUserContext userContext)
    {
        var authHeader = httpContext.Request.Headers.Authorization.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(authHeader) ||
            !authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            return new APIResult
            {
                Success = false,
                Message = "Unauthorized",
            };
        }

        // Drops the scheme prefix, matched case-insensitively above, and surrounding whitespace,
        // e.g. "Bearer  abc.def " yields "abc.def".
        var accessToken = authHeader["Bearer ".Length..].Trim();
        var verifyRequest = new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().OAuth2().VerifyJWTToken,
            Data = new OAuth2VerifyJWTTokenRequestModel
            {
                Token = accessToken,
            },
        };

        var verifyResult = await userContext.RunAction(verifyRequest);
        // A null result or one with Success false counts as rejection; the verifier's message is
        // passed on when present.
        if (verifyResult == null || !verifyResult.Success)
        {
            return new APIResult
            {
                Success = false,
                Message = verifyResult?.Message ?? "Unauthorized",
            };
        }

        // Null signals that the token passed verification.
        return null;
    }
}
