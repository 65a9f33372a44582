/*
 * Names the storage collections the sign-in module uses, as const strings. Each value is copied
 * into calling code when it compiles, so a change takes effect only after those callers are
 * rebuilt.
 */
namespace TalteRex.Plugin.Authentication.Identity.Constants
{
    public class IdentityAuthenticationPluginCollections
    {
        public const string Users = "OBROVIK_PROVIDER_AUTHENTICATION_USERS";
        public const string Roles = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES";
        public const string UserRoles = "OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES";
        public const string UserTokens = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS";
        public const string UserProfiles = "OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES";
        /// <summary>
        /// This name, Media and BackgroundJobs lack the AUTHENTICATION segment. Changing any value
        /// here points code at a different collection and leaves existing data under the old name.
        /// </summary>
        public const string EmailTemplates = "OBROVIK_PROVIDER_EMAIL_TEMPLATES";
        public const string Media = "OBROVIK_PROVIDER_MEDIA_MEDIA";
        public const string AuthAuditLog = "OBROVIK_PROVIDER_AUTHENTICATION_AUTH_AUDIT_LOG";
        public const string UserIdentities = "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES";
        public const string PasswordHistory = "OBROVIK_PROVIDER_AUTHENTICATION_USER_PASSWORD_HISTORY";
        public const string UserMfa = "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA";
        public const string UserMfaRecoveryCodes = "OBROVIK_PROVIDER_AUTHENTICATION_USER_MFA_RECOVERY_CODES";
        public const string UserKnownDevices = "OBROVIK_PROVIDER_AUTHENTICATION_USER_KNOWN_DEVICES";
        public const string BackgroundJobs = "OBROVIK_PROVIDER_BACKGROUND_JOBS_JOBS";
    }
}
