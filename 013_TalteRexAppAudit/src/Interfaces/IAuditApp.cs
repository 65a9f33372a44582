/*
 * Declares the audit app's operations: adding, querying and deleting logs take an untyped payload,
 * and the tier check takes two optional parameters.
 */
using TalteRex.Abstractions.Core;
using TalteRex.App.Audit.Enums;

namespace TalteRex.App.Audit.Interfaces
{
    public interface IAuditApp
    {
        Task<APIResult> AddAuditLog(object? obj);
        Task<APIResult> GetAuditLogs(object? obj);
        Task<APIResult> DeleteAuditLog(object? obj);
        Task<APIResult> DeleteAuditLogsByIds(object? obj);
        Task<APIResult> CheckAuditTier(AuditTierLevel? requiredTier = null, string featureName = null);
    }
}
