/*
 * Runs before each filtered controller action and attaches the user context first, so actions can
 * read it from HttpContext.Items.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using TalteRex.Abstractions.Core;

namespace TalteRex.Core.Filters
{
    public class UserContextFilter : IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            UserContextFactory.Attach(context.HttpContext);
            await next();
        }
    }
}
