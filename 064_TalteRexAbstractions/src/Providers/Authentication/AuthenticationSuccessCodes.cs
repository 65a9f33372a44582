/*
 * Defines the success outcomes that authentication operations report, each a SuccessCode built the
 * same way as the error codes. The four constructor arguments are null, then an initializer sets
 * Code and Message, AdditionalSuccessInformation to null and Type to "Authentication". Callers
 * reach the set through the Authentication extension on a SuccessCodes value, which creates a new
 * AuthenticationSuccessCodes, and so 20 new SuccessCode objects, on every call. Nothing is shared
 * between calls, so no setup or call order is required.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Authentication;

/// <summary>
/// As in the error set, the codes are readonly instance fields set during construction. The field
/// name always matches Code, and Message is Code with the OBROVIK_PROVIDER_AUTHENTICATION_ prefix, so
/// USER_LOADED becomes OBROVIK_PROVIDER_AUTHENTICATION_USER_LOADED.
/// </summary>
public class AuthenticationSuccessCodes
{
    public readonly SuccessCode USER_LOADED = new SuccessCode(null, null, null, null) { Code = "USER_LOADED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_USER_LOADED", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode SETTINGS_LOADED = new SuccessCode(null, null, null, null) { Code = "SETTINGS_LOADED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_SETTINGS_LOADED", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode ACCOUNT_IS_VERIFIED = new SuccessCode(null, null, null, null) { Code = "ACCOUNT_IS_VERIFIED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_ACCOUNT_IS_VERIFIED", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode LOGOUT_SUCCESSFULLY = new SuccessCode(null, null, null, null) { Code = "LOGOUT_SUCCESSFULLY", Message = "OBROVIK_PROVIDER_AUTHENTICATION_LOGOUT_SUCCESSFULLY", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode RESET_PASSWORD_EMAIL_SEND = new SuccessCode(null, null, null, null) { Code = "RESET_PASSWORD_EMAIL_SEND", Message = "OBROVIK_PROVIDER_AUTHENTICATION_RESET_PASSWORD_EMAIL_SEND", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode PASSWORD_RESET_SUCCESS = new SuccessCode(null, null, null, null) { Code = "PASSWORD_RESET_SUCCESS", Message = "OBROVIK_PROVIDER_AUTHENTICATION_PASSWORD_RESET_SUCCESS", AdditionalSuccessInformation = null, Type = "Authentication" };
    /// <summary>
    /// PASSWORD_NOT_SET_UP is spelled exactly like the error code of the same name, down to Message
    /// and Type. A handler that compares only those strings treats this success and that failure
    /// alike; checking whether the value is a SuccessCode or an ErrorCode keeps them apart.
    /// </summary>
    public readonly SuccessCode PASSWORD_NOT_SET_UP = new SuccessCode(null, null, null, null) { Code = "PASSWORD_NOT_SET_UP", Message = "OBROVIK_PROVIDER_AUTHENTICATION_PASSWORD_NOT_SET_UP", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode CHANGE_EMAILS_EMAIL_SEND = new SuccessCode(null, null, null, null) { Code = "CHANGE_EMAILS_EMAIL_SEND", Message = "OBROVIK_PROVIDER_AUTHENTICATION_CHANGE_EMAILS_EMAIL_SEND", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode EMAIL_RESET_SUCCESS = new SuccessCode(null, null, null, null) { Code = "EMAIL_RESET_SUCCESS", Message = "OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_RESET_SUCCESS", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode LAST_SESSION_SUCCESS = new SuccessCode(null, null, null, null) { Code = "LAST_SESSION_SUCCESS", Message = "OBROVIK_PROVIDER_AUTHENTICATION_LAST_SESSION_SUCCESS", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode USER_LOGGED_IN = new SuccessCode(null, null, null, null) { Code = "USER_LOGGED_IN", Message = "OBROVIK_PROVIDER_AUTHENTICATION_USER_LOGGED_IN", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode ROLES_FOUND = new SuccessCode(null, null, null, null) { Code = "ROLES_FOUND", Message = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES_FOUND", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode USER_ID_LOADED = new SuccessCode(null, null, null, null) { Code = "USER_ID_LOADED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_USER_ID_LOADED", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode IS_ROOT_USER_LOADED = new SuccessCode(null, null, null, null) { Code = "IS_ROOT_USER_LOADED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_IS_ROOT_USER_LOADED", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode SCOPES_LOADED = new SuccessCode(null, null, null, null) { Code = "SCOPES_LOADED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_SCOPES_LOADED", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode CLAIM_LOADED = new SuccessCode(null, null, null, null) { Code = "CLAIM_LOADED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_CLAIM_LOADED", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode IS_EMAIL_VERIFIED_LOADED = new SuccessCode(null, null, null, null) { Code = "IS_EMAIL_VERIFIED_LOADED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_IS_EMAIL_VERIFIED_LOADED", AdditionalSuccessInformation = null, Type = "Authentication" };
    /// <summary>
    /// LINK_INTENT_CREATED and IDENTITY_LINKED pair by name with the CreateLinkIntent and
    /// LinkExternalIdentity action keys. The matching failures, LINK_INTENT_INVALID and
    /// IDENTITY_ALREADY_LINKED_TO_ANOTHER_ACCOUNT, live in AuthenticationErrorCodes.
    /// </summary>
    public readonly SuccessCode LINK_INTENT_CREATED = new SuccessCode(null, null, null, null) { Code = "LINK_INTENT_CREATED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_LINK_INTENT_CREATED", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode IDENTITY_LINKED = new SuccessCode(null, null, null, null) { Code = "IDENTITY_LINKED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_IDENTITY_LINKED", AdditionalSuccessInformation = null, Type = "Authentication" };
    /// <summary>
    /// USERS_LOADED differs from USER_LOADED at the top by a single letter, so matching on Code
    /// must use the exact string.
    /// </summary>
    public readonly SuccessCode USERS_LOADED = new SuccessCode(null, null, null, null) { Code = "USERS_LOADED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_USERS_LOADED", AdditionalSuccessInformation = null, Type = "Authentication" };
}

/// <summary>
/// Exposes the success group as an extension on SuccessCodes, so it sits beside the error and
/// action groups under the same Authentication name on each registry.
/// </summary>
public static class AuthenticationSuccessCodeExtension
{
    public static AuthenticationSuccessCodes Authentication(this SuccessCodes sc)
    {
        // Creates a fresh instance each time, so ReferenceEquals between codes fetched by two
        // calls is always false. Comparisons need the Code string or whatever equality SuccessCode
        // itself defines.
        return new AuthenticationSuccessCodes();
    }
}
