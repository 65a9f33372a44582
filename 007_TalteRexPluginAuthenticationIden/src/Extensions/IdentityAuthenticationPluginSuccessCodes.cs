/*
 * The identity plugin's own success outcomes, reached through SuccessCodes.Get().IdentityAuthentication().
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Authentication.Identity.Extensions;

/// <summary>
/// Holds twenty-six readonly instance fields, one per outcome, in ordinal order of their Code
/// strings. Every field follows one pattern: Code equals the field name, Message is that code
/// prefixed with OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_, and Type is IdentityAuthentication. A new
/// outcome that keeps this pattern keeps all three values in step.
/// </summary>
public class IdentityAuthenticationPluginSuccessCodes
{
    /// <summary>
    /// As an example of the pattern, ACCOUNT_DELETIONS_RECONCILED gets the Message
    /// OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_ACCOUNT_DELETIONS_RECONCILED. Names that differ only
    /// by a plural, such as this one and ACCOUNT_DELETION_CANCELLED, or SESSIONS_FETCHED and
    /// SESSION_REVOKED below, are separate codes. The plural sorts first because S comes before the
    /// underscore in ordinal order.
    /// </summary>
    public readonly SuccessCode ACCOUNT_DELETIONS_RECONCILED = new SuccessCode { Code = "ACCOUNT_DELETIONS_RECONCILED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_ACCOUNT_DELETIONS_RECONCILED", Type = "IdentityAuthentication" };
    public readonly SuccessCode ACCOUNT_DELETION_CANCELLED = new SuccessCode { Code = "ACCOUNT_DELETION_CANCELLED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_ACCOUNT_DELETION_CANCELLED", Type = "IdentityAuthentication" };
    public readonly SuccessCode ACCOUNT_DELETION_SCHEDULED = new SuccessCode { Code = "ACCOUNT_DELETION_SCHEDULED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_ACCOUNT_DELETION_SCHEDULED", Type = "IdentityAuthentication" };
    public readonly SuccessCode ACCOUNT_DELETION_STATUS_FETCHED = new SuccessCode { Code = "ACCOUNT_DELETION_STATUS_FETCHED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_ACCOUNT_DELETION_STATUS_FETCHED", Type = "IdentityAuthentication" };
    public readonly SuccessCode ACCOUNT_PURGE_DISABLED = new SuccessCode { Code = "ACCOUNT_PURGE_DISABLED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_ACCOUNT_PURGE_DISABLED", Type = "IdentityAuthentication" };
    public readonly SuccessCode ACCOUNT_RESTORED_ON_LOGIN = new SuccessCode { Code = "ACCOUNT_RESTORED_ON_LOGIN", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_ACCOUNT_RESTORED_ON_LOGIN", Type = "IdentityAuthentication" };
    public readonly SuccessCode AUTH_AUDIT_LOG_FETCHED = new SuccessCode { Code = "AUTH_AUDIT_LOG_FETCHED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_AUTH_AUDIT_LOG_FETCHED", Type = "IdentityAuthentication" };
    public readonly SuccessCode EMAIL_AVAILABLE = new SuccessCode { Code = "EMAIL_AVAILABLE", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_EMAIL_AVAILABLE", Type = "IdentityAuthentication" };
    public readonly SuccessCode IDENTITIES_FETCHED = new SuccessCode { Code = "IDENTITIES_FETCHED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_IDENTITIES_FETCHED", Type = "IdentityAuthentication" };
    public readonly SuccessCode IDENTITY_DISCONNECTED = new SuccessCode { Code = "IDENTITY_DISCONNECTED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_IDENTITY_DISCONNECTED", Type = "IdentityAuthentication" };
    /// <summary>
    /// The five MFA_ outcomes sit together because they share that prefix under the ordinal
    /// ordering. Each still carries its own Message key built from its full code.
    /// </summary>
    public readonly SuccessCode MFA_CHALLENGE_REQUIRED = new SuccessCode { Code = "MFA_CHALLENGE_REQUIRED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_MFA_CHALLENGE_REQUIRED", Type = "IdentityAuthentication" };
    public readonly SuccessCode MFA_DISABLED = new SuccessCode { Code = "MFA_DISABLED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_MFA_DISABLED", Type = "IdentityAuthentication" };
    public readonly SuccessCode MFA_ENABLED = new SuccessCode { Code = "MFA_ENABLED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_MFA_ENABLED", Type = "IdentityAuthentication" };
    public readonly SuccessCode MFA_SETUP_STARTED = new SuccessCode { Code = "MFA_SETUP_STARTED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_MFA_SETUP_STARTED", Type = "IdentityAuthentication" };
    public readonly SuccessCode MFA_STATUS_LOADED = new SuccessCode { Code = "MFA_STATUS_LOADED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_MFA_STATUS_LOADED", Type = "IdentityAuthentication" };
    public readonly SuccessCode PASSWORD_CHANGED = new SuccessCode { Code = "PASSWORD_CHANGED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_PASSWORD_CHANGED", Type = "IdentityAuthentication" };
    /// <summary>
    /// ROLES_FETCHED and ROLES_LOADED are separate entries whose Code and Message differ, so
    /// renaming or merging either one changes what the callers that name it report.
    /// </summary>
    public readonly SuccessCode ROLES_FETCHED = new SuccessCode { Code = "ROLES_FETCHED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_ROLES_FETCHED", Type = "IdentityAuthentication" };
    public readonly SuccessCode ROLES_LOADED = new SuccessCode { Code = "ROLES_LOADED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_ROLES_LOADED", Type = "IdentityAuthentication" };
    public readonly SuccessCode SESSIONS_FETCHED = new SuccessCode { Code = "SESSIONS_FETCHED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_SESSIONS_FETCHED", Type = "IdentityAuthentication" };
    public readonly SuccessCode SESSION_REVOKED = new SuccessCode { Code = "SESSION_REVOKED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_SESSION_REVOKED", Type = "IdentityAuthentication" };
    public readonly SuccessCode USERNAME_AVAILABLE = new SuccessCode { Code = "USERNAME_AVAILABLE", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_USERNAME_AVAILABLE", Type = "IdentityAuthentication" };
    public readonly SuccessCode USERS_FETCHED = new SuccessCode { Code = "USERS_FETCHED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_USERS_FETCHED", Type = "IdentityAuthentication" };
    public readonly SuccessCode USER_CREATED = new SuccessCode { Code = "USER_CREATED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_USER_CREATED", Type = "IdentityAuthentication" };
    public readonly SuccessCode USER_DELETED = new SuccessCode { Code = "USER_DELETED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_USER_DELETED", Type = "IdentityAuthentication" };
    public readonly SuccessCode USER_UPDATED = new SuccessCode { Code = "USER_UPDATED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_USER_UPDATED", Type = "IdentityAuthentication" };
    /// <summary>
    /// Code, Message and Type here are all built from the spelling VERIFICATION_EMAIL_SEND as
    /// written, so the three strings change together if any one of them does.
    /// </summary>
    public readonly SuccessCode VERIFICATION_EMAIL_SEND = new SuccessCode { Code = "VERIFICATION_EMAIL_SEND", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_VERIFICATION_EMAIL_SEND", Type = "IdentityAuthentication" };
}

public static class IdentityAuthenticationPluginSuccessCodeExtension
{
    /// <summary>
    /// The ev argument is never read, so the result is the same whatever SuccessCodes instance the
    /// method is called on. Each call constructs a new IdentityAuthenticationPluginSuccessCodes
    /// along with its 26 SuccessCode values, so two calls return distinct containers.
    /// </summary>
    public static IdentityAuthenticationPluginSuccessCodes IdentityAuthentication(this SuccessCodes ev)
    {
        // Nothing is cached, so a caller that needs several codes can keep one returned object
        // rather than calling again for each code.
        return new IdentityAuthenticationPluginSuccessCodes();
    }
}
