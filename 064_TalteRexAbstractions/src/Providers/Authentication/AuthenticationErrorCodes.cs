/*
 * Defines the fixed set of failure outcomes that authentication operations report. Each one is an
 * ErrorCode carrying a Code, a Message key, a null AdditionalErrorInformation and the Type
 * "Authentication". Callers reach the set through the Authentication extension on an ErrorCodes
 * value, which builds a fresh AuthenticationErrorCodes, and with it a new ErrorCode object for
 * every field. No state is shared between calls, so nothing needs to be set up first and the order
 * of calls does not matter. The Code string, not the object identity, is the part that stays the
 * same from one call to the next.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Authentication;

#if false // repeat: the build takes AuthenticationErrorCodes from 049_TalteRexAbstractions/src/Providers/Authentication/AuthenticationErrorCodes.cs
/// <summary>
/// Holds its codes as public readonly instance fields, not static ones, so each instance owns its
/// own 46 ErrorCode objects, all created by the field initializers when the instance is
/// constructed. readonly stops a field from being pointed at another ErrorCode after construction,
/// but it says nothing about the properties of the object the field holds.
/// </summary>
public class AuthenticationErrorCodes
{
    /// <summary>
    /// Every entry follows one pattern: the four constructor arguments are null, then the object
    /// initializer, which runs after the constructor, sets Code, Message,
    /// AdditionalErrorInformation and Type. Message is always Code prefixed with
    /// OBROVIK_PROVIDER_AUTHENTICATION_, so SETTINGS_NOT_FOUND gives
    /// OBROVIK_PROVIDER_AUTHENTICATION_SETTINGS_NOT_FOUND, and the field name always equals Code. Both
    /// strings are written out by hand on each line, and nothing in this class derives one from the
    /// other, so a new entry has to keep the pattern by hand.
    /// </summary>
    public readonly ErrorCode SETTINGS_NOT_FOUND = new ErrorCode(null, null, null, null) { Code = "SETTINGS_NOT_FOUND", Message = "OBROVIK_PROVIDER_AUTHENTICATION_SETTINGS_NOT_FOUND", AdditionalErrorInformation = null, Type = "Authentication" };
    /// <summary>
    /// The refresh-token codes are separate from the generic TOKEN_EXPIRED and TOKEN_INVALID
    /// entries further down. Code that matches on Code must name the exact variant it expects;
    /// REFRESH_TOKEN_EXPIRED will not match a check for TOKEN_EXPIRED.
    /// </summary>
    public readonly ErrorCode REFRESH_TOKEN_EXPIRED = new ErrorCode(null, null, null, null) { Code = "REFRESH_TOKEN_EXPIRED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_REFRESH_TOKEN_EXPIRED", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode REFRESH_TOKEN_NOT_VALID = new ErrorCode(null, null, null, null) { Code = "REFRESH_TOKEN_NOT_VALID", Message = "OBROVIK_PROVIDER_AUTHENTICATION_REFRESH_TOKEN_NOT_VALID", AdditionalErrorInformation = null, Type = "Authentication" };
    /// <summary>
    /// INVALID_PASSWORD and PASSWORD_NOT_VALID are two distinct codes with near-identical names,
    /// and a check written against one never catches the other.
    /// </summary>
    public readonly ErrorCode INVALID_PASSWORD = new ErrorCode(null, null, null, null) { Code = "INVALID_PASSWORD", Message = "OBROVIK_PROVIDER_AUTHENTICATION_INVALID_PASSWORD", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode ACCESS_TOKEN_NOT_VALID = new ErrorCode(null, null, null, null) { Code = "ACCESS_TOKEN_NOT_VALID", Message = "OBROVIK_PROVIDER_AUTHENTICATION_ACCESS_TOKEN_NOT_VALID", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode SESSION_NOT_FOUND = new ErrorCode(null, null, null, null) { Code = "SESSION_NOT_FOUND", Message = "OBROVIK_PROVIDER_AUTHENTICATION_SESSION_NOT_FOUND", AdditionalErrorInformation = null, Type = "Authentication" };
    /// <summary>
    /// NO_NEED_TO_REFRESH, like NO_NEED_TO_CLEAN_SESSION below, sits among the error codes, so a
    /// caller that treats every ErrorCode as a failure will treat this outcome as one too.
    /// </summary>
    public readonly ErrorCode NO_NEED_TO_REFRESH = new ErrorCode(null, null, null, null) { Code = "NO_NEED_TO_REFRESH", Message = "OBROVIK_PROVIDER_AUTHENTICATION_NO_NEED_TO_REFRESH", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode CREDENTIALS_NOT_VALID = new ErrorCode(null, null, null, null) { Code = "CREDENTIALS_NOT_VALID", Message = "OBROVIK_PROVIDER_AUTHENTICATION_CREDENTIALS_NOT_VALID", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode EMAIL_NOT_VALID = new ErrorCode(null, null, null, null) { Code = "EMAIL_NOT_VALID", Message = "OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_NOT_VALID", AdditionalErrorInformation = null, Type = "Authentication" };
    /// <summary>
    /// ALREADY_HAVE_AN_ACCOUNT_ON_THIS_EMAIL and EMAIL_ALREADY_IN_USE further down carry different
    /// Code strings, so the two are not interchangeable when comparing results.
    /// </summary>
    public readonly ErrorCode ALREADY_HAVE_AN_ACCOUNT_ON_THIS_EMAIL = new ErrorCode(null, null, null, null) { Code = "ALREADY_HAVE_AN_ACCOUNT_ON_THIS_EMAIL", Message = "OBROVIK_PROVIDER_AUTHENTICATION_ALREADY_HAVE_AN_ACCOUNT_ON_THIS_EMAIL", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode USER_NOT_FOUND = new ErrorCode(null, null, null, null) { Code = "USER_NOT_FOUND", Message = "OBROVIK_PROVIDER_AUTHENTICATION_USER_NOT_FOUND", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode USERNAME_INVALID = new ErrorCode(null, null, null, null) { Code = "USERNAME_INVALID", Message = "OBROVIK_PROVIDER_AUTHENTICATION_USERNAME_INVALID", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode USERNAME_TOO_SHORT = new ErrorCode(null, null, null, null) { Code = "USERNAME_TOO_SHORT", Message = "OBROVIK_PROVIDER_AUTHENTICATION_USERNAME_TOO_SHORT", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode PASSWORD_NOT_VALID = new ErrorCode(null, null, null, null) { Code = "PASSWORD_NOT_VALID", Message = "OBROVIK_PROVIDER_AUTHENTICATION_PASSWORD_NOT_VALID", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode PASSWORD_TOO_WEAK = new ErrorCode(null, null, null, null) { Code = "PASSWORD_TOO_WEAK", Message = "OBROVIK_PROVIDER_AUTHENTICATION_PASSWORD_TOO_WEAK", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode PASSWORD_NOT_MATCHED = new ErrorCode(null, null, null, null) { Code = "PASSWORD_NOT_MATCHED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_PASSWORD_NOT_MATCHED", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode EMAIL_NOT_MATCHED = new ErrorCode(null, null, null, null) { Code = "EMAIL_NOT_MATCHED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_NOT_MATCHED", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode EMAIL_RESET_FAILED = new ErrorCode(null, null, null, null) { Code = "EMAIL_RESET_FAILED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_RESET_FAILED", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode USERNAME_ALREADY_IN_USE = new ErrorCode(null, null, null, null) { Code = "USERNAME_ALREADY_IN_USE", Message = "OBROVIK_PROVIDER_AUTHENTICATION_USERNAME_ALREADY_IN_USE", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode EMAIL_ALREADY_IN_USE = new ErrorCode(null, null, null, null) { Code = "EMAIL_ALREADY_IN_USE", Message = "OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_ALREADY_IN_USE", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode SIGNUP_ERROR = new ErrorCode(null, null, null, null) { Code = "SIGNUP_ERROR", Message = "OBROVIK_PROVIDER_AUTHENTICATION_SIGNUP_ERROR", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode USERNAME_OR_EMAIL_REQUIRED = new ErrorCode(null, null, null, null) { Code = "USERNAME_OR_EMAIL_REQUIRED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_USERNAME_OR_EMAIL_REQUIRED", AdditionalErrorInformation = null, Type = "Authentication" };
    /// <summary>
    /// PASSWORD_NOT_SET_UP also exists in AuthenticationSuccessCodes with the same Code, Message
    /// and Type. Those three strings alone therefore cannot tell this failure from that success;
    /// only the object's class, ErrorCode or SuccessCode, does.
    /// </summary>
    public readonly ErrorCode PASSWORD_NOT_SET_UP = new ErrorCode(null, null, null, null) { Code = "PASSWORD_NOT_SET_UP", Message = "OBROVIK_PROVIDER_AUTHENTICATION_PASSWORD_NOT_SET_UP", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode SESSION_EXPIRED = new ErrorCode(null, null, null, null) { Code = "SESSION_EXPIRED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_SESSION_EXPIRED", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode TOKEN_INVALID = new ErrorCode(null, null, null, null) { Code = "TOKEN_INVALID", Message = "OBROVIK_PROVIDER_AUTHENTICATION_TOKEN_INVALID", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode ACCOUNT_NOT_VERIFIED = new ErrorCode(null, null, null, null) { Code = "ACCOUNT_NOT_VERIFIED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_ACCOUNT_NOT_VERIFIED", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode PASSWORD_RESET_FAILED = new ErrorCode(null, null, null, null) { Code = "PASSWORD_RESET_FAILED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_PASSWORD_RESET_FAILED", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode VERIFICATION_EMAIL_SEND = new ErrorCode(null, null, null, null) { Code = "VERIFICATION_EMAIL_SEND", Message = "OBROVIK_PROVIDER_AUTHENTICATION_VERIFICATION_EMAIL_SEND", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode EMAIL_NOT_VERIFIED = new ErrorCode(null, null, null, null) { Code = "EMAIL_NOT_VERIFIED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_NOT_VERIFIED", AdditionalErrorInformation = null, Type = "Authentication" };
    /// <summary>
    /// TOKEN_EXPIRED and TOKEN_INVALID carry no token kind in their Code, unlike the ACCESS_TOKEN_
    /// and REFRESH_TOKEN_ entries above, so they are separate values from all of those.
    /// </summary>
    public readonly ErrorCode TOKEN_EXPIRED = new ErrorCode(null, null, null, null) { Code = "TOKEN_EXPIRED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_TOKEN_EXPIRED", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode ROLES_NOT_FOUND = new ErrorCode(null, null, null, null) { Code = "ROLES_NOT_FOUND", Message = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES_NOT_FOUND", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode PASSWORD_TOO_SHORT = new ErrorCode(null, null, null, null) { Code = "PASSWORD_TOO_SHORT", Message = "OBROVIK_PROVIDER_AUTHENTICATION_PASSWORD_TOO_SHORT", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode IDENTITY_NOT_APPROVED = new ErrorCode(null, null, null, null) { Code = "IDENTITY_NOT_APPROVED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_IDENTITY_NOT_APPROVED", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode EMAIL_DOES_NOT_HAVE_A_VERIFIED_DOMAIN = new ErrorCode(null, null, null, null) { Code = "EMAIL_DOES_NOT_HAVE_A_VERIFIED_DOMAIN", Message = "OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_DOES_NOT_HAVE_A_VERIFIED_DOMAIN", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode SIGNUP_DISABLED = new ErrorCode(null, null, null, null) { Code = "SIGNUP_DISABLED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_SIGNUP_DISABLED", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode DEFAULT_ROLE_SIGNUP_NOT_CONFIGURED = new ErrorCode(null, null, null, null) { Code = "DEFAULT_ROLE_SIGNUP_NOT_CONFIGURED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_DEFAULT_ROLE_SIGNUP_NOT_CONFIGURED", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode NO_NEED_TO_CLEAN_SESSION = new ErrorCode(null, null, null, null) { Code = "NO_NEED_TO_CLEAN_SESSION", Message = "OBROVIK_PROVIDER_AUTHENTICATION_NO_NEED_TO_CLEAN_SESSION", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode OLD_TOKEN = new ErrorCode(null, null, null, null) { Code = "OLD_TOKEN", Message = "OBROVIK_PROVIDER_AUTHENTICATION_OLD_TOKEN", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode INVALID_SSO_PROVIDER = new ErrorCode(null, null, null, null) { Code = "INVALID_SSO_PROVIDER", Message = "OBROVIK_PROVIDER_AUTHENTICATION_INVALID_SSO_PROVIDER", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode INVALID_CRON_EXPRESSION = new ErrorCode(null, null, null, null) { Code = "INVALID_CRON_EXPRESSION", Message = "OBROVIK_PROVIDER_AUTHENTICATION_INVALID_CRON_EXPRESSION", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode TOO_MANY_ATTEMPTS = new ErrorCode(null, null, null, null) { Code = "TOO_MANY_ATTEMPTS", Message = "OBROVIK_PROVIDER_AUTHENTICATION_TOO_MANY_ATTEMPTS", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode BREACHED_PASSWORD = new ErrorCode(null, null, null, null) { Code = "BREACHED_PASSWORD", Message = "OBROVIK_PROVIDER_AUTHENTICATION_BREACHED_PASSWORD", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode PASSWORD_RECENTLY_USED = new ErrorCode(null, null, null, null) { Code = "PASSWORD_RECENTLY_USED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_PASSWORD_RECENTLY_USED", AdditionalErrorInformation = null, Type = "Authentication" };
    /// <summary>
    /// The last three entries share the Type "Authentication" with all the others, so Type cannot
    /// split linking or step-up failures from login failures; only Code separates them.
    /// </summary>
    public readonly ErrorCode LINK_INTENT_INVALID = new ErrorCode(null, null, null, null) { Code = "LINK_INTENT_INVALID", Message = "OBROVIK_PROVIDER_AUTHENTICATION_LINK_INTENT_INVALID", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode IDENTITY_ALREADY_LINKED_TO_ANOTHER_ACCOUNT = new ErrorCode(null, null, null, null) { Code = "IDENTITY_ALREADY_LINKED_TO_ANOTHER_ACCOUNT", Message = "OBROVIK_PROVIDER_AUTHENTICATION_IDENTITY_ALREADY_LINKED_TO_ANOTHER_ACCOUNT", AdditionalErrorInformation = null, Type = "Authentication" };
    public readonly ErrorCode STEP_UP_VERIFICATION_FAILED = new ErrorCode(null, null, null, null) { Code = "STEP_UP_VERIFICATION_FAILED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_STEP_UP_VERIFICATION_FAILED", AdditionalErrorInformation = null, Type = "Authentication" };
}
#endif

/// <summary>
/// Attaches the error group to ErrorCodes as an extension method, so it can be reached through any
/// ErrorCodes value without ErrorCodes itself having to know about this group.
/// </summary>
public static class AuthenticationErrorCodesExtension
{
    public static AuthenticationErrorCodes Authentication(this ErrorCodes ec)
    {
        // Builds a new AuthenticationErrorCodes on every call and keeps no copy, so each call
        // allocates 46 ErrorCode objects. ReferenceEquals between a code from one call and the
        // same-named code from another is therefore always false, while their Code strings always
        // match.
        return new AuthenticationErrorCodes();
    }
}
