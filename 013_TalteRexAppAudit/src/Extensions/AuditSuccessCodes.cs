/*
 * Adds the audit app's success codes to the shared SuccessCodes chain through an Audit() extension
 * method. Each code carries the Audit type and an OBROVIK_AUDIT_-prefixed message key.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Audit.Extensions
{
    public class AuditSuccessCodes
    {
        public readonly SuccessCode DATA_LOADED_SUCCESSFULLY = new SuccessCode { Code = "DATA_LOADED_SUCCESSFULLY", Message = "OBROVIK_AUDIT_DATA_LOADED_SUCCESSFULLY", Type = "Audit" };
        public readonly SuccessCode ENTITLEMENT_VERIFIED     = new SuccessCode { Code = "ENTITLEMENT_VERIFIED",     Message = "OBROVIK_AUDIT_ENTITLEMENT_VERIFIED",     Type = "Audit" };
    }

    public static class AuditSuccessCodeExtension
    {
        /// <summary>
        /// Returns a new AuditSuccessCodes on every call; the SuccessCodes argument only anchors
        /// the extension.
        /// </summary>
        public static AuditSuccessCodes Audit(this SuccessCodes sc) => new AuditSuccessCodes();
    }
}
