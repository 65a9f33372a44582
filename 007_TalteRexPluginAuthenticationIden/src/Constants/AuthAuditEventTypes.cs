/*
 * Fixes the event type strings written to the security audit log, so every writer and reader of
 * that log uses the same values.
 */
namespace TalteRex.Plugin.Authentication.Identity.Constants
{
    /// <summary>
    /// Canonical <c>auth_audit_log.event_type</c> values emitted by the identity plugin.
    /// </summary>
    public static class AuthAuditEventTypes
    {
        /// <summary>
        /// These strings are stored in log rows. Renaming one leaves older rows under the old
        /// value, and filters on the new value will miss them.
        /// </summary>
        public const string LoginSuccess = "LOGIN_SUCCESS";
        public const string LoginFailure = "LOGIN_FAILURE";
        public const string LoginRateLimited = "LOGIN_RATE_LIMITED";
        public const string Signup = "SIGNUP";
        public const string PasswordChange = "PASSWORD_CHANGE";
        /// <summary>
        /// Request and completion are separate events, so a reset that was requested but never
        /// finished records only the first.
        /// </summary>
        public const string PasswordResetRequested = "PASSWORD_RESET_REQUESTED";
        public const string PasswordResetCompleted = "PASSWORD_RESET_COMPLETED";
        public const string Logout = "LOGOUT";

        // MFA — enrollment, verification, recovery codes
        public const string MfaEnabled = "MFA_ENABLED";
        public const string MfaDisabled = "MFA_DISABLED";
        public const string MfaCodeRejected = "MFA_CODE_REJECTED";

        // External identities
        public const string IdentityDisconnected = "IDENTITY_DISCONNECTED";
        public const string IdentityLinked = "IDENTITY_LINKED";

        // Anomaly detection
        public const string NewDeviceSignIn = "NEW_DEVICE_SIGN_IN";
        public const string StepUpFailed = "STEP_UP_FAILED";

        // Session lifecycle
        public const string SessionRevoked = "SESSION_REVOKED";

        // Account deletion lifecycle
        public const string AccountDeletionRequested = "ACCOUNT_DELETION_REQUESTED";
        public const string AccountDeletionCancelled = "ACCOUNT_DELETION_CANCELLED";
    }
}
