/*
 * Defines the success results an authentication back end can return, reached through an
 * Authentication() extension on SuccessCodes in the same chained form as the action keys. Each
 * entry pairs a bare Code with a Message made of that code behind the OBROVIK_PROVIDER_AUTHENTICATION_
 * prefix that the action keys also use. Each entry also leaves AdditionalSuccessInformation null
 * and sets Type to Authentication. Every extension call builds a new holder, so each caller gets
 * its own SuccessCode objects.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Authentication;
/// <summary>
/// Fields are readonly, so an entry cannot be swapped for another object after construction. A new
/// holder, with newly built SuccessCode values, is created on each extension call.
/// </summary>
public class AuthenticationSuccessCodes
{
    /// <summary>
    /// The naming rule, worked through: Code USER_LOADED gives Message
    /// OBROVIK_PROVIDER_AUTHENTICATION_USER_LOADED. A new entry should follow the same rule and keep
    /// Type as Authentication, like every other entry here.
    /// </summary>
    public readonly SuccessCode USER_LOADED = new() { Code = "USER_LOADED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_USER_LOADED", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode SETTINGS_LOADED = new() { Code = "SETTINGS_LOADED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_SETTINGS_LOADED", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode ACCOUNT_IS_VERIFIED = new() { Code = "ACCOUNT_IS_VERIFIED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_ACCOUNT_IS_VERIFIED", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode LOGOUT_SUCCESSFULLY = new() { Code = "LOGOUT_SUCCESSFULLY", Message = "OBROVIK_PROVIDER_AUTHENTICATION_LOGOUT_SUCCESSFULLY", AdditionalSuccessInformation = null, Type = "Authentication" };
    /// <summary>
    /// RESET_PASSWORD_EMAIL_SEND and CHANGE_EMAILS_EMAIL_SEND keep these exact spellings in both
    /// Code and Message, so any comparison against these strings must use them as written.
    /// </summary>
    public readonly SuccessCode RESET_PASSWORD_EMAIL_SEND = new() { Code = "RESET_PASSWORD_EMAIL_SEND", Message = "OBROVIK_PROVIDER_AUTHENTICATION_RESET_PASSWORD_EMAIL_SEND", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode PASSWORD_RESET_SUCCESS = new() { Code = "PASSWORD_RESET_SUCCESS", Message = "OBROVIK_PROVIDER_AUTHENTICATION_PASSWORD_RESET_SUCCESS", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode PASSWORD_NOT_SET_UP = new() { Code = "PASSWORD_NOT_SET_UP", Message = "OBROVIK_PROVIDER_AUTHENTICATION_PASSWORD_NOT_SET_UP", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode CHANGE_EMAILS_EMAIL_SEND = new() { Code = "CHANGE_EMAILS_EMAIL_SEND", Message = "OBROVIK_PROVIDER_AUTHENTICATION_CHANGE_EMAILS_EMAIL_SEND", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode EMAIL_RESET_SUCCESS = new() { Code = "EMAIL_RESET_SUCCESS", Message = "OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_RESET_SUCCESS", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode LAST_SESSION_SUCCESS = new() { Code = "LAST_SESSION_SUCCESS", Message = "OBROVIK_PROVIDER_AUTHENTICATION_LAST_SESSION_SUCCESS", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode USER_LOGGED_IN = new() { Code = "USER_LOGGED_IN", Message = "OBROVIK_PROVIDER_AUTHENTICATION_USER_LOGGED_IN", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode ROLES_FOUND = new() { Code = "ROLES_FOUND", Message = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES_FOUND", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode USER_ID_LOADED = new() { Code = "USER_ID_LOADED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_USER_ID_LOADED", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode IS_ROOT_USER_LOADED = new() { Code = "IS_ROOT_USER_LOADED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_IS_ROOT_USER_LOADED", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode SCOPES_LOADED = new() { Code = "SCOPES_LOADED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_SCOPES_LOADED", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode CLAIM_LOADED = new() { Code = "CLAIM_LOADED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_CLAIM_LOADED", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode IS_EMAIL_VERIFIED_LOADED = new() { Code = "IS_EMAIL_VERIFIED_LOADED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_IS_EMAIL_VERIFIED_LOADED", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode LINK_INTENT_CREATED = new() { Code = "LINK_INTENT_CREATED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_LINK_INTENT_CREATED", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode IDENTITY_LINKED = new() { Code = "IDENTITY_LINKED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_IDENTITY_LINKED", AdditionalSuccessInformation = null, Type = "Authentication" };
    public readonly SuccessCode USERS_LOADED = new() { Code = "USERS_LOADED", Message = "OBROVIK_PROVIDER_AUTHENTICATION_USERS_LOADED", AdditionalSuccessInformation = null, Type = "Authentication" };
}

public static class AuthenticationSuccessCodeExtension
{
    /// <summary>
    /// Returns a fresh AuthenticationSuccessCodes each time, so nothing a caller changes on an
    /// entry from one call carries into the entries of another call.
    /// </summary>
    public static AuthenticationSuccessCodes Authentication(this SuccessCodes sc)
    {
        return new AuthenticationSuccessCodes();
    }
}
