/*
 * Lets a component run work inside one organization's data scope or a system-wide scope, checking
 * permission before entering and leaving the scope when the work finishes. Both paths read the
 * caller's user and organization from the current request's claims. System access also requires
 * the component to be on the OBROVIK_CORE approved list and writes an access-log entry before the
 * scope opens. The non-generic overloads wrap the work so they share the generic checks.
 */
using System.Security.Claims;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Core.Stores;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Core.Internal;

internal sealed class ComponentDataScopeContext : IComponentDataScopeContext
{
    private readonly string _componentCode;
    private readonly IServiceProvider _services;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly Action _verifyContext;

    public ComponentDataScopeContext(
        string componentCode,
        IServiceProvider services,
        IHttpContextAccessor httpContextAccessor,
        Action verifyContext)
    {
        _componentCode = componentCode;
        _services = services;
        _httpContextAccessor = httpContextAccessor;
        _verifyContext = verifyContext;
    }

    public async Task<T> RunInOrganization<T>(Guid organizationId, Func<Task<T>> work)
    {
        _verifyContext();
        ArgumentNullException.ThrowIfNull(work);

        if (organizationId == Guid.Empty)
        {
            throw new ArgumentException("An organization is required.", nameof(organizationId));
        }

        var (userId, principalOrganizationId) = RequestIdentity();

        // Cross-organization work is refused only inside a user's request; with no user id, any
        // organization is allowed. A user whose token carries no organization counts as being in
        // another organization, unless the component is on the system list.
        if (userId.HasValue
            && principalOrganizationId != organizationId
            && !await CoreDataScope.IsOnSystemListAsync(_services, _componentCode))
        {
            throw new UnauthorizedAccessException(_componentCode + " cannot run in another organization inside a user's request.");
        }

        // The scope stays entered across the awaited work and is disposed once the work completes
        // or throws.
        using var scope = DataAccessScope.Enter(
            CoreDataScope.Authority,
            organizationId,
            isSystem: false,
            componentCode: _componentCode,
            reason: "");

        return await work();
    }

    public Task RunInOrganization(Guid organizationId, Func<Task> work)
    {
        return RunInOrganization(organizationId, async () =>
        {
            await work();
            return true;
        });
    }

    public async Task<T> RunAsSystem<T>(string reason, Func<Task<T>> work)
    {
        _verifyContext();
        ArgumentNullException.ThrowIfNull(work);

        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new ArgumentException("A reason is required; it is recorded in the system access log.", nameof(reason));
        }

        if (!await CoreDataScope.IsOnSystemListAsync(_services, _componentCode))
        {
            Console.WriteLine($"[DataScope] Refused RunAsSystem for {_componentCode} ({reason}): not on {CoreDataScope.SystemDataAccessKey}");

            throw new UnauthorizedAccessException(_componentCode + " is not allowed system data access.");
        }

        var (userId, organizationId) = RequestIdentity();

        // The log entry is written before the scope opens, so it exists even if the work then
        // throws.
        SystemAccessLogStore.Record(_services, _componentCode, reason.Trim(), userId, organizationId);

        using var scope = DataAccessScope.Enter(CoreDataScope.Authority, null, isSystem: true, componentCode: _componentCode, reason: reason.Trim());

        return await work();
    }

    public Task RunAsSystem(string reason, Func<Task> work)
    {
        return RunAsSystem(reason, async () =>
        {
            await work();
            return true;
        });
    }

    private (Guid? UserId, Guid? OrganizationId) RequestIdentity()
    {
        // Outside a request, with no HttpContext, both ids come back null.
        var principal = _httpContextAccessor.HttpContext?.User;

        return (
            ParseGuid(principal?.FindFirst(JWTClaimTypes.UserId.ToString())?.Value),
            ParseGuid(principal?.FindFirst(JWTClaimTypes.OrganizationId.ToString())?.Value));
    }

    internal static Guid? ParseGuid(string? v)
    {
        // Unparsable values and Guid.Empty both become null, so such a claim is treated as absent.
        return System.Guid.TryParse(v, out var id) && id != System.Guid.Empty ? id : null;
    }
}
