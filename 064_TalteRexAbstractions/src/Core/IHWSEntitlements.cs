/*
 * Declares entitlement lookups. Instance entitlements come back asynchronously, can be refreshed
 * or fetched by code, and have a nullable last-refresh time. User entitlements return
 * synchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TalteRex.Abstractions.Core
{
    public interface IHWSEntitlements
    {
        Task<List<OBROVIKEntitlementItem>> GetInstanceEntitlements();
        List<OBROVIKEntitlementItem> GetUserEntitlements();
        Task RefreshInstanceEntitlements();
        DateTime? GetLastRefreshInstanceDate();
        Task<OBROVIKEntitlementItem> GetInstanceEntitlementByCode(string code);
        Task<Dictionary<string, object>> GetInstanceWorkspaceData();
    }
}
