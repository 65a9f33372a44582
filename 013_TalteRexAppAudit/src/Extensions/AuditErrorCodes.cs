/*
 * Adds the audit app's error codes to the shared ErrorCodes chain through an Audit() extension, so
 * callers reach ENTITLEMENT_INSUFICENT from an ErrorCodes instance.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Audit.Extensions
{
    public class AuditErrorCodes
    {
        public readonly ErrorCode ENTITLEMENT_INSUFICENT = new ErrorCode { Code = "ENTITLEMENT_INSUFICENT", Message = "OBROVIK_AUDIT_ENTITLEMENT_INSUFICENT", Type = "Audit" };
    }

    public static class AuditErrorCodeExtension
    {
        /// <summary>
        /// Builds a new AuditErrorCodes on each call and does not read the extended instance.
        /// </summary>
        public static AuditErrorCodes Audit(this ErrorCodes ec) => new AuditErrorCodes();
    }
}
