/*
 * Turns a captured organization into a "D"-format GUID string at enqueue time; the two-argument
 * Execute later parses that string back on the worker. Both overloads resolve a fresh job context
 * on every call.
 */
using System;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.BackgroundJobs;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Provider.Background.Jobs.Hangfire.Actions;

/// <summary>
/// Executes a serialized component action on the Hangfire worker.
/// </summary>
public sealed class BackgroundActionExecutor(IBackgroundJobComponentContextResolver contextResolver)
{
    /// <summary>
    /// Runs the action on the worker without considering organization context. 
    /// </summary>
    /// <param name="action">The action to run on the worker.</param>
    public async Task Execute(TalteRexComponentActionRequest action)
    {
        var context = contextResolver.Resolve();
        await context.Actions.RunAction(action, null);
    }

    /// <summary>
    /// Null, malformed or empty-GUID text is not an error: the action then runs with no
    /// organization scope, just as in the one-argument overload.
    /// </summary>
    public async Task Execute(TalteRexComponentActionRequest action, string organizationId)
    {
        var context = contextResolver.Resolve();

        if (Guid.TryParse(organizationId, out var org) && org != Guid.Empty)
        {
            // the org was captured at enqueue time and travels with the job;
            // reinstate it so tenant data and module settings resolve correctly
            await context.DataScope.RunInOrganization(org, () => context.Actions.RunAction(action, null));
        }
        else
        {
            await context.Actions.RunAction(action, null);
        }
    }

    public static string? CurrentOrganization()
    {
        // The ambient data scope wins over claims; Guid.Empty counts as no organization.
        if (DataAccessScope.Current?.OrganizationId is Guid ambient && ambient != Guid.Empty)
        {
            return ambient.ToString("D");
        }

        // A new accessor still sees the current request's context, and outside a request this
        // yields null. A claim that is not a non-empty GUID also returns null.
        var claim = new HttpContextAccessor().HttpContext?.User?.FindFirst(JWTClaimTypes.OrganizationId.ToString())?.Value;
        return Guid.TryParse(claim, out var org) && org != Guid.Empty ? org.ToString("D") : null;
    }
}
