/*
 * The identity plugin's own failure outcomes, reached through ErrorCodes.Get().IdentityAuthentication().
 * Each Message is the Code behind the plugin's prefix.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Authentication.Identity.Extensions;

/// <summary>
/// Holds 36 readonly ErrorCode fields, ordered by Code in ordinal order, so USERNAME_NOT_PROVIDED
/// comes before USER_ID_CANNOT_BE_NULL_OR_EMPTY because 'N' sorts before '_'; a new code fits in by
/// the same rule.
/// </summary>
public class IdentityAuthenticationPluginErrorCodes
{
    /// <summary>
    /// Each field sets Code, Message and Type in one object initializer, and every Type here is
    /// IdentityAuthentication, which keeps these apart from another plugin's code with the same
    /// bare Code, such as the database logger's, whose Type is DatabaseLogger.
    /// </summary>
    public readonly ErrorCode ACCOUNT_DELETION_ALREADY_PENDING = new ErrorCode { Code = "ACCOUNT_DELETION_ALREADY_PENDING", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_ACCOUNT_DELETION_ALREADY_PENDING", Type = "IdentityAuthentication" };
    /// <summary>
    /// Four codes name the root user or its password: this one, CANNOT_DISCONNECT_ROOT_PASSWORD,
    /// CANNOT_FETCH_ROOT_USER and CANNOT_UPDATE_ROOT_USER; the alphabetical order spreads them
    /// through the list rather than keeping them together.
    /// </summary>
    public readonly ErrorCode CANNOT_DELETE_ROOT_USER = new ErrorCode { Code = "CANNOT_DELETE_ROOT_USER", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_CANNOT_DELETE_ROOT_USER", Type = "IdentityAuthentication" };
    public readonly ErrorCode CANNOT_DISCONNECT_LAST_IDENTITY = new ErrorCode { Code = "CANNOT_DISCONNECT_LAST_IDENTITY", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_CANNOT_DISCONNECT_LAST_IDENTITY", Type = "IdentityAuthentication" };
    public readonly ErrorCode CANNOT_DISCONNECT_ROOT_PASSWORD = new ErrorCode { Code = "CANNOT_DISCONNECT_ROOT_PASSWORD", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_CANNOT_DISCONNECT_ROOT_PASSWORD", Type = "IdentityAuthentication" };
    public readonly ErrorCode CANNOT_FETCH_ROOT_USER = new ErrorCode { Code = "CANNOT_FETCH_ROOT_USER", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_CANNOT_FETCH_ROOT_USER", Type = "IdentityAuthentication" };
    public readonly ErrorCode CANNOT_SEND_EMAIL = new ErrorCode { Code = "CANNOT_SEND_EMAIL", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_CANNOT_SEND_EMAIL", Type = "IdentityAuthentication" };
    public readonly ErrorCode CANNOT_UPDATE_ROOT_USER = new ErrorCode { Code = "CANNOT_UPDATE_ROOT_USER", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_CANNOT_UPDATE_ROOT_USER", Type = "IdentityAuthentication" };
    /// <summary>
    /// DATA_CANNOT_BE_NULL_OR_EMPTY and USER_ID_CANNOT_BE_NULL_OR_EMPTY share the same ending, and
    /// the second is the narrower one, naming the user id.
    /// </summary>
    public readonly ErrorCode DATA_CANNOT_BE_NULL_OR_EMPTY = new ErrorCode { Code = "DATA_CANNOT_BE_NULL_OR_EMPTY", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_DATA_CANNOT_BE_NULL_OR_EMPTY", Type = "IdentityAuthentication" };
    public readonly ErrorCode EMAIL_NOT_AVAILABLE = new ErrorCode { Code = "EMAIL_NOT_AVAILABLE", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_EMAIL_NOT_AVAILABLE", Type = "IdentityAuthentication" };
    public readonly ErrorCode EMAIL_NOT_PROVIDED = new ErrorCode { Code = "EMAIL_NOT_PROVIDED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_EMAIL_NOT_PROVIDED", Type = "IdentityAuthentication" };
    /// <summary>
    /// The five FAILED_TO_ codes, ASSIGN_ROLES through UPDATE_USER, stand next to each other only
    /// because they share that prefix under the alphabetical order.
    /// </summary>
    public readonly ErrorCode FAILED_TO_ASSIGN_ROLES = new ErrorCode { Code = "FAILED_TO_ASSIGN_ROLES", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_FAILED_TO_ASSIGN_ROLES", Type = "IdentityAuthentication" };
    public readonly ErrorCode FAILED_TO_CHANGE_PASSWORD = new ErrorCode { Code = "FAILED_TO_CHANGE_PASSWORD", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_FAILED_TO_CHANGE_PASSWORD", Type = "IdentityAuthentication" };
    public readonly ErrorCode FAILED_TO_CREATE_USER = new ErrorCode { Code = "FAILED_TO_CREATE_USER", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_FAILED_TO_CREATE_USER", Type = "IdentityAuthentication" };
    public readonly ErrorCode FAILED_TO_DELETE_USER = new ErrorCode { Code = "FAILED_TO_DELETE_USER", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_FAILED_TO_DELETE_USER", Type = "IdentityAuthentication" };
    public readonly ErrorCode FAILED_TO_UPDATE_USER = new ErrorCode { Code = "FAILED_TO_UPDATE_USER", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_FAILED_TO_UPDATE_USER", Type = "IdentityAuthentication" };
    /// <summary>
    /// The Message follows the prefix pattern literally even here, so a Code that already begins
    /// with IDENTITY_ gives IDENTITY twice in a row in the Message.
    /// </summary>
    public readonly ErrorCode IDENTITY_MAX_USERS_REACHED = new ErrorCode { Code = "IDENTITY_MAX_USERS_REACHED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_IDENTITY_MAX_USERS_REACHED", Type = "IdentityAuthentication" };
    public readonly ErrorCode IDENTITY_NOT_FOUND = new ErrorCode { Code = "IDENTITY_NOT_FOUND", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_IDENTITY_NOT_FOUND", Type = "IdentityAuthentication" };
    public readonly ErrorCode INVALID_JWT_SECRET_KEY_LENGTH = new ErrorCode { Code = "INVALID_JWT_SECRET_KEY_LENGTH", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_INVALID_JWT_SECRET_KEY_LENGTH", Type = "IdentityAuthentication" };
    public readonly ErrorCode ISSUER_TOO_SHORT = new ErrorCode { Code = "ISSUER_TOO_SHORT", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_ISSUER_TOO_SHORT", Type = "IdentityAuthentication" };
    /// <summary>
    /// Seven consecutive fields, MFA_ALREADY_ENABLED through MFA_TOO_MANY_ATTEMPTS, share the MFA_
    /// prefix, and a new MFA code goes into this block at its alphabetical place.
    /// </summary>
    public readonly ErrorCode MFA_ALREADY_ENABLED = new ErrorCode { Code = "MFA_ALREADY_ENABLED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_MFA_ALREADY_ENABLED", Type = "IdentityAuthentication" };
    public readonly ErrorCode MFA_CHALLENGE_INVALID = new ErrorCode { Code = "MFA_CHALLENGE_INVALID", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_MFA_CHALLENGE_INVALID", Type = "IdentityAuthentication" };
    public readonly ErrorCode MFA_CODE_INVALID = new ErrorCode { Code = "MFA_CODE_INVALID", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_MFA_CODE_INVALID", Type = "IdentityAuthentication" };
    public readonly ErrorCode MFA_NOT_ENABLED = new ErrorCode { Code = "MFA_NOT_ENABLED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_MFA_NOT_ENABLED", Type = "IdentityAuthentication" };
    public readonly ErrorCode MFA_SECRET_ENCRYPTION_FAILED = new ErrorCode { Code = "MFA_SECRET_ENCRYPTION_FAILED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_MFA_SECRET_ENCRYPTION_FAILED", Type = "IdentityAuthentication" };
    public readonly ErrorCode MFA_SETUP_NOT_PENDING = new ErrorCode { Code = "MFA_SETUP_NOT_PENDING", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_MFA_SETUP_NOT_PENDING", Type = "IdentityAuthentication" };
    public readonly ErrorCode MFA_TOO_MANY_ATTEMPTS = new ErrorCode { Code = "MFA_TOO_MANY_ATTEMPTS", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_MFA_TOO_MANY_ATTEMPTS", Type = "IdentityAuthentication" };
    /// <summary>
    /// NEW_PASSWORD_MUST_BE_DIFFERENT and PASSWORD_ALREADY_SET both name a password but sit apart,
    /// because the order goes by the Code's first letters.
    /// </summary>
    public readonly ErrorCode NEW_PASSWORD_MUST_BE_DIFFERENT = new ErrorCode { Code = "NEW_PASSWORD_MUST_BE_DIFFERENT", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_NEW_PASSWORD_MUST_BE_DIFFERENT", Type = "IdentityAuthentication" };
    public readonly ErrorCode NO_PENDING_ACCOUNT_DELETION = new ErrorCode { Code = "NO_PENDING_ACCOUNT_DELETION", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_NO_PENDING_ACCOUNT_DELETION", Type = "IdentityAuthentication" };
    public readonly ErrorCode PASSWORD_ALREADY_SET = new ErrorCode { Code = "PASSWORD_ALREADY_SET", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_PASSWORD_ALREADY_SET", Type = "IdentityAuthentication" };
    public readonly ErrorCode ROLE_NAME_ALREADY_EXISTS = new ErrorCode { Code = "ROLE_NAME_ALREADY_EXISTS", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_ROLE_NAME_ALREADY_EXISTS", Type = "IdentityAuthentication" };
    public readonly ErrorCode ROLE_NAME_REQUIRED = new ErrorCode { Code = "ROLE_NAME_REQUIRED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_ROLE_NAME_REQUIRED", Type = "IdentityAuthentication" };
    /// <summary>
    /// One of three _NOT_FOUND codes here, with IDENTITY_NOT_FOUND and USER_NOT_FOUND, each naming
    /// what was looked for.
    /// </summary>
    public readonly ErrorCode SESSION_NOT_FOUND = new ErrorCode { Code = "SESSION_NOT_FOUND", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_SESSION_NOT_FOUND", Type = "IdentityAuthentication" };
    /// <summary>
    /// Username and e-mail each have both a NOT_AVAILABLE and a NOT_PROVIDED code, so these four
    /// cover the same two values.
    /// </summary>
    public readonly ErrorCode USERNAME_NOT_AVAILABLE = new ErrorCode { Code = "USERNAME_NOT_AVAILABLE", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_USERNAME_NOT_AVAILABLE", Type = "IdentityAuthentication" };
    public readonly ErrorCode USERNAME_NOT_PROVIDED = new ErrorCode { Code = "USERNAME_NOT_PROVIDED", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_USERNAME_NOT_PROVIDED", Type = "IdentityAuthentication" };
    public readonly ErrorCode USER_ID_CANNOT_BE_NULL_OR_EMPTY = new ErrorCode { Code = "USER_ID_CANNOT_BE_NULL_OR_EMPTY", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_USER_ID_CANNOT_BE_NULL_OR_EMPTY", Type = "IdentityAuthentication" };
    /// <summary>
    /// USER_NOT_FOUND comes last because after USER_ its 'N' sorts after the 'I' of USER_ID_, and
    /// USERNAME_ sorts earlier still.
    /// </summary>
    public readonly ErrorCode USER_NOT_FOUND = new ErrorCode { Code = "USER_NOT_FOUND", Message = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_USER_NOT_FOUND", Type = "IdentityAuthentication" };
}

public static class IdentityAuthenticationPluginErrorCodeExtension
{
    /// <summary>
    /// Every call builds a new instance, so all 36 ErrorCode objects are created again on each
    /// access; the ErrorCodes argument is only the extension target and is not read, and this
    /// plugin attaches its codes to ErrorCodes.Get() the same way the database logger does.
    /// </summary>
    public static IdentityAuthenticationPluginErrorCodes IdentityAuthentication(this ErrorCodes ev)
    {
        return new IdentityAuthenticationPluginErrorCodes();
    }
}
