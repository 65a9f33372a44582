/*
 * Guards a controller or action with a bearer-token check. The filter reads the Authorization
 * header and strips the "Bearer " prefix. It then asks the UserContext in HttpContext.Items to run
 * the VerifyJWTToken action on the token. The wrapped action runs only if verification succeeds. A
 * missing or malformed header, a missing UserContext, a null or failed result, or any exception
 * sets a 401 result instead.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.OAuth2;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace TalteRex.Provider.OAuth2.Filters;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class OAuth2AuthorizeAttribute : Attribute, IAsyncActionFilter
{
    // An action filter, so it runs after the host's global filter has put the UserContext on the request.
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        IUserContext? uc = null;

        var httpContext = context.HttpContext;
        var authHeader = httpContext.Request.Headers["Authorization"].FirstOrDefault();

        // The prefix match is case-sensitive and needs the trailing space, so "bearer abc" or a
        // bare "Bearer" is rejected.
        if (string.IsNullOrWhiteSpace(authHeader) || !authHeader.StartsWith("Bearer "))
        {
            context.Result = new UnauthorizedResult();
            return;
        }

        // Surrounding whitespace is trimmed from the token, e.g. "Bearer  abc " yields "abc".
        var token = authHeader.Substring("Bearer ".Length).Trim();

        try
        {
            if (httpContext.Items.TryGetValue("UserContext", out var contextObj) && (uc = contextObj as IUserContext) != null)
            {
                var request = new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().OAuth2().VerifyJWTToken,
                    Data = new OAuth2VerifyJWTTokenRequestModel() { Token = token }
                };

                var result = await uc.RunAction(request);
                if (result == null || !result.Success)
                {
                    // When verification supplies a message, it becomes the 401 body.
                    context.Result = new UnauthorizedObjectResult(result?.Message ?? "Unauthorized");
                }
            }
            else
            {
                context.Result = new UnauthorizedResult();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
            context.Result = new UnauthorizedObjectResult("Unauthorized");
        }

        // Any result set above short-circuits the pipeline. next() runs only when every check
        // passed.
        if (context.Result == null)
        {
            await next();
        }
    }
}
