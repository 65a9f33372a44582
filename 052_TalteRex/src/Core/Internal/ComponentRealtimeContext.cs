/*
 * Lets a component publish realtime messages through the WebSocketHub. Each method runs the
 * verify-context callback, then passes the hub both the component-qualified topic and the raw
 * topic, plus an organization. Broadcast and per-user publishes use the organization claim of the
 * current HTTP caller, or null when there is none. PublishToOrganizationAsync takes the
 * organization explicitly instead.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Core.Protocols;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Core.Internal;

internal sealed class ComponentRealtimeContext(
    string componentCode,
    WebSocketHub hub,
    IHttpContextAccessor httpContextAccessor,
    Action verifyContext) : IComponentRealtimeContext
{
    private readonly string _componentCode = componentCode;
    private readonly WebSocketHub _hub = hub;
    private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;
    private readonly Action _verifyContext = verifyContext;

    public Task PublishAsync(string topic, object payload, CancellationToken cancellationToken = default)
    {
        _verifyContext();
        return _hub.PublishAsync(Qualify(topic), topic, payload, CallerOrganization(), cancellationToken);
    }

    public Task PublishToUserAsync(Guid userId, string topic, object payload, CancellationToken cancellationToken = default)
    {
        _verifyContext();
        return _hub.PublishToUserAsync(userId, Qualify(topic), topic, payload, CallerOrganization(), cancellationToken);
    }

    public Task PublishToOrganizationAsync(Guid organizationId, string topic, object payload, CancellationToken cancellationToken = default)
    {
        _verifyContext();
        // The explicit organization must be a real id; Guid.Empty is rejected before anything
        // reaches the hub.
        if (organizationId == Guid.Empty)
        {
            throw new ArgumentException("An organization is required.", nameof(organizationId));
        }
        return _hub.PublishAsync(Qualify(topic), topic, payload, organizationId, cancellationToken);
    }

    /// <summary>
    /// The caller's organization jwt claim (null when absent/empty), passed
    /// to the hub as the publishing organization.
    /// </summary>
    private Guid? CallerOrganization()
    {
        string? claim = _httpContextAccessor.HttpContext?.User?
            .FindFirst(JWTClaimTypes.OrganizationId.ToString())?.Value;
        // A missing claim, no HttpContext, an unparsable value, or Guid.Empty all give null rather
        // than an empty Guid.
        return Guid.TryParse(claim, out Guid organizationId) && organizationId != Guid.Empty
            ? organizationId
            : null;
    }

    private string Qualify(string topic) => WebSocketTopics.Qualify(_componentCode, topic);
}
