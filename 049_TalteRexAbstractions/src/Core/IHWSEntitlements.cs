/*
 * Answers entitlement queries at instance and user level, refreshes the instance list, and reports
 * when that last happened.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TalteRex.Abstractions.Core
{
  public interface IHWSEntitlements
  {
    public Task<List<OBROVIKEntitlementItem>> GetInstanceEntitlements();

    public List<OBROVIKEntitlementItem> GetUserEntitlements();

    public Task RefreshInstanceEntitlements();

    public DateTime? GetLastRefreshInstanceDate();

    public Task<OBROVIKEntitlementItem> GetInstanceEntitlementByCode(string code);

    public Task<Dictionary<string, object>> GetInstanceWorkspaceData();

    // Organization-aware surface (v4) — defaults keep non-billed implementations compatible.

    public Task<OBROVIKEntitlementItem> GetEntitlementByCode(string code, Guid? organizationId = null)
        => GetInstanceEntitlementByCode(code);

    /// <summary>
    /// Without an override, organizationId is ignored and the instance-wide data is returned, and
    /// GetEntitlementByCode falls back the same way. A host without organizations therefore answers
    /// identically whether or not an id is passed.
    /// </summary>
    public Task<List<OBROVIKEntitlementItem>> GetOrganizationEntitlements(Guid? organizationId = null)
        => GetInstanceEntitlements();

    /// <summary>
    /// Defaults to an already completed task whose result is null.
    /// </summary>
    public Task<object> GetOrganizationPlans() => Task.FromResult<object>(null);
  }
}
