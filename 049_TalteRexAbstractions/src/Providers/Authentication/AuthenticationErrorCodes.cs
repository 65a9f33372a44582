/*
 * Defines a fixed catalogue of authentication failure values, each an ErrorCode whose Code is a
 * short identifier, whose Message is that identifier prefixed with OBROVIK_PROVIDER_AUTHENTICATION_,
 * whose Type is always "Authentication" and whose AdditionalErrorInformation is left null. Every
 * entry is built the same way: the ErrorCode constructor receives four nulls, then the object
 * initializer assigns the four properties. Because initializer assignments run after the
 * constructor, the values written here are what each instance holds once built. All entries are
 * instance fields, so each new AuthenticationErrorCodes object allocates its own full set, and the
 * Authentication extension on ErrorCodes builds a fresh one on every call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Authentication;

/// <summary>
/// Carries no methods and no shared state, only 59 readonly fields set during construction. The
/// field references cannot be reassigned after that, and every instance carries the same strings.
/// Since each call to the Authentication extension creates a new instance, two calls yield
/// different ErrorCode objects for the same entry. Comparing them by reference across calls will
/// therefore not match, while comparing their Code strings will.
/// </summary>
public class AuthenticationErrorCodes
{
    public static ErrorCodes Get() => ErrorCodes.Get();
    /// <summary>
    /// Shows the rule every entry keeps. Code "SETTINGS_NOT_FOUND" plus the prefix gives Message
    /// "OBROVIK_PROVIDER_AUTHENTICATION_SETTINGS_NOT_FOUND". When adding or renaming an entry, keep the
    /// field name, Code and the Message suffix identical, as all 59 entries here do.
    /// </summary>
    public readonly ErrorCode SETTINGS_NOT_FOUND = new(null, null, null, null)
    {
        Code = "SETTINGS_NOT_FOUND",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_SETTINGS_NOT_FOUND",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    /// <summary>
    /// Kept as a separate string from REFRESH_TOKEN_NOT_VALID just below. Anything matching on Code
    /// sees an expired refresh token and a refresh token that is not valid as two different
    /// failures.
    /// </summary>
    public readonly ErrorCode REFRESH_TOKEN_EXPIRED = new(null, null, null, null)
    {
        Code = "REFRESH_TOKEN_EXPIRED",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_REFRESH_TOKEN_EXPIRED",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode REFRESH_TOKEN_NOT_VALID = new(null, null, null, null)
    {
        Code = "REFRESH_TOKEN_NOT_VALID",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_REFRESH_TOKEN_NOT_VALID",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    /// <summary>
    /// Coexists with PASSWORD_NOT_VALID further down, with the words in a different order. The two
    /// Code strings differ, so a comparison against one never matches the other.
    /// </summary>
    public readonly ErrorCode INVALID_PASSWORD = new(null, null, null, null)
    {
        Code = "INVALID_PASSWORD",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_INVALID_PASSWORD",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    /// <summary>
    /// Distinct from both REFRESH_TOKEN_NOT_VALID and the generic TOKEN_INVALID entry, which uses
    /// INVALID rather than NOT_VALID. Each is matched only by its exact Code string.
    /// </summary>
    public readonly ErrorCode ACCESS_TOKEN_NOT_VALID = new(null, null, null, null)
    {
        Code = "ACCESS_TOKEN_NOT_VALID",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_ACCESS_TOKEN_NOT_VALID",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode SESSION_NOT_FOUND = new(null, null, null, null)
    {
        Code = "SESSION_NOT_FOUND",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_SESSION_NOT_FOUND",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    /// <summary>
    /// Its name describes a skipped step rather than a broken input. It still has Type
    /// "Authentication" like every other entry, so Type alone cannot tell it apart from real
    /// failures; only Code can.
    /// </summary>
    public readonly ErrorCode NO_NEED_TO_REFRESH = new(null, null, null, null)
    {
        Code = "NO_NEED_TO_REFRESH",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_NO_NEED_TO_REFRESH",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode CREDENTIALS_NOT_VALID = new(null, null, null, null)
    {
        Code = "CREDENTIALS_NOT_VALID",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_CREDENTIALS_NOT_VALID",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode EMAIL_NOT_VALID = new(null, null, null, null)
    {
        Code = "EMAIL_NOT_VALID",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_NOT_VALID",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    /// <summary>
    /// Separate from EMAIL_ALREADY_IN_USE further down. Both name an email that is already taken
    /// but carry different Code and Message strings, so the two must be kept distinct when
    /// matching.
    /// </summary>
    public readonly ErrorCode ALREADY_HAVE_AN_ACCOUNT_ON_THIS_EMAIL = new(null, null, null, null)
    {
        Code = "ALREADY_HAVE_AN_ACCOUNT_ON_THIS_EMAIL",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_ALREADY_HAVE_AN_ACCOUNT_ON_THIS_EMAIL",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode USER_NOT_FOUND = new(null, null, null, null)
    {
        Code = "USER_NOT_FOUND",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_USER_NOT_FOUND",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    /// <summary>
    /// USERNAME_INVALID and USERNAME_TOO_SHORT carry no length or rule details.
    /// AdditionalErrorInformation is null in both, so any minimum length is not available from
    /// these entries.
    /// </summary>
    public readonly ErrorCode USERNAME_INVALID = new(null, null, null, null)
    {
        Code = "USERNAME_INVALID",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_USERNAME_INVALID",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode USERNAME_TOO_SHORT = new(null, null, null, null)
    {
        Code = "USERNAME_TOO_SHORT",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_USERNAME_TOO_SHORT",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode PASSWORD_NOT_VALID = new(null, null, null, null)
    {
        Code = "PASSWORD_NOT_VALID",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_PASSWORD_NOT_VALID",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    /// <summary>
    /// Password strength failures are spread across the class rather than grouped:
    /// PASSWORD_TOO_WEAK here, then PASSWORD_TOO_SHORT, BREACHED_PASSWORD and
    /// PASSWORD_RECENTLY_USED later. Each has its own Code.
    /// </summary>
    public readonly ErrorCode PASSWORD_TOO_WEAK = new(null, null, null, null)
    {
        Code = "PASSWORD_TOO_WEAK",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_PASSWORD_TOO_WEAK",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode PASSWORD_NOT_MATCHED = new(null, null, null, null)
    {
        Code = "PASSWORD_NOT_MATCHED",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_PASSWORD_NOT_MATCHED",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode EMAIL_NOT_MATCHED = new(null, null, null, null)
    {
        Code = "EMAIL_NOT_MATCHED",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_NOT_MATCHED",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    /// <summary>
    /// Pairs with PASSWORD_RESET_FAILED further down. The two share the RESET_FAILED suffix but
    /// differ in the leading word, so a match on the suffix alone would catch both.
    /// </summary>
    public readonly ErrorCode EMAIL_RESET_FAILED = new(null, null, null, null)
    {
        Code = "EMAIL_RESET_FAILED",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_RESET_FAILED",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode USERNAME_ALREADY_IN_USE = new(null, null, null, null)
    {
        Code = "USERNAME_ALREADY_IN_USE",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_USERNAME_ALREADY_IN_USE",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode EMAIL_ALREADY_IN_USE = new(null, null, null, null)
    {
        Code = "EMAIL_ALREADY_IN_USE",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_ALREADY_IN_USE",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    /// <summary>
    /// Its Code names only the sign-up step, without a specific reason. It sits beside the more
    /// specific sign-up entries such as USERNAME_ALREADY_IN_USE and EMAIL_ALREADY_IN_USE.
    /// </summary>
    public readonly ErrorCode SIGNUP_ERROR = new(null, null, null, null)
    {
        Code = "SIGNUP_ERROR",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_SIGNUP_ERROR",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode USERNAME_OR_EMAIL_REQUIRED = new(null, null, null, null)
    {
        Code = "USERNAME_OR_EMAIL_REQUIRED",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_USERNAME_OR_EMAIL_REQUIRED",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode PASSWORD_NOT_SET_UP = new(null, null, null, null)
    {
        Code = "PASSWORD_NOT_SET_UP",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_PASSWORD_NOT_SET_UP",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode SESSION_EXPIRED = new(null, null, null, null)
    {
        Code = "SESSION_EXPIRED",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_SESSION_EXPIRED",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode TOKEN_INVALID = new(null, null, null, null)
    {
        Code = "TOKEN_INVALID",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_TOKEN_INVALID",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode ACCOUNT_NOT_VERIFIED = new(null, null, null, null)
    {
        Code = "ACCOUNT_NOT_VERIFIED",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_ACCOUNT_NOT_VERIFIED",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode PASSWORD_RESET_FAILED = new(null, null, null, null)
    {
        Code = "PASSWORD_RESET_FAILED",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_PASSWORD_RESET_FAILED",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    /// <summary>
    /// The name VERIFICATION_EMAIL_SEND is used exactly as it stands, and its Message suffix
    /// repeats it unchanged. Like the rest, it has Type "Authentication".
    /// </summary>
    public readonly ErrorCode VERIFICATION_EMAIL_SEND = new(null, null, null, null)
    {
        Code = "VERIFICATION_EMAIL_SEND",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_VERIFICATION_EMAIL_SEND",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode EMAIL_NOT_VERIFIED = new(null, null, null, null)
    {
        Code = "EMAIL_NOT_VERIFIED",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_NOT_VERIFIED",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    /// <summary>
    /// Separate from OLD_TOKEN and from the refresh-token entries. TOKEN_EXPIRED, OLD_TOKEN and
    /// REFRESH_TOKEN_EXPIRED are three different Code strings.
    /// </summary>
    public readonly ErrorCode TOKEN_EXPIRED = new(null, null, null, null)
    {
        Code = "TOKEN_EXPIRED",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_TOKEN_EXPIRED",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode ROLES_NOT_FOUND = new(null, null, null, null)
    {
        Code = "ROLES_NOT_FOUND",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES_NOT_FOUND",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode PASSWORD_TOO_SHORT = new(null, null, null, null)
    {
        Code = "PASSWORD_TOO_SHORT",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_PASSWORD_TOO_SHORT",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode IDENTITY_NOT_APPROVED = new(null, null, null, null)
    {
        Code = "IDENTITY_NOT_APPROVED",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_IDENTITY_NOT_APPROVED",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode EMAIL_DOES_NOT_HAVE_A_VERIFIED_DOMAIN = new(null, null, null, null)
    {
        Code = "EMAIL_DOES_NOT_HAVE_A_VERIFIED_DOMAIN",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_DOES_NOT_HAVE_A_VERIFIED_DOMAIN",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode SIGNUP_DISABLED = new(null, null, null, null)
    {
        Code = "SIGNUP_DISABLED",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_SIGNUP_DISABLED",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode DEFAULT_ROLE_SIGNUP_NOT_CONFIGURED = new(null, null, null, null)
    {
        Code = "DEFAULT_ROLE_SIGNUP_NOT_CONFIGURED",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_DEFAULT_ROLE_SIGNUP_NOT_CONFIGURED",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    /// <summary>
    /// Like NO_NEED_TO_REFRESH, this names a step that was skipped. It is shaped exactly like the
    /// failure entries, with Type "Authentication" and null AdditionalErrorInformation.
    /// </summary>
    public readonly ErrorCode NO_NEED_TO_CLEAN_SESSION = new(null, null, null, null)
    {
        Code = "NO_NEED_TO_CLEAN_SESSION",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_NO_NEED_TO_CLEAN_SESSION",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode OLD_TOKEN = new(null, null, null, null)
    {
        Code = "OLD_TOKEN",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_OLD_TOKEN",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    /// <summary>
    /// SSO is kept as written in the Code, giving the Message
    /// "OBROVIK_PROVIDER_AUTHENTICATION_INVALID_SSO_PROVIDER". The rest of the string follows the same
    /// prefix rule as every other entry.
    /// </summary>
    public readonly ErrorCode INVALID_SSO_PROVIDER = new(null, null, null, null)
    {
        Code = "INVALID_SSO_PROVIDER",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_INVALID_SSO_PROVIDER",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    /// <summary>
    /// Its Type is "Authentication" like every entry here. Grouping or filtering by Type therefore
    /// places this cron-related code among the authentication failures.
    /// </summary>
    public readonly ErrorCode INVALID_CRON_EXPRESSION = new(null, null, null, null)
    {
        Code = "INVALID_CRON_EXPRESSION",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_INVALID_CRON_EXPRESSION",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    /// <summary>
    /// Carries no count, limit or retry time, since AdditionalErrorInformation is null. Any such
    /// details would have to come from somewhere other than this entry.
    /// </summary>
    public readonly ErrorCode TOO_MANY_ATTEMPTS = new(null, null, null, null)
    {
        Code = "TOO_MANY_ATTEMPTS",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_TOO_MANY_ATTEMPTS",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode BREACHED_PASSWORD = new(null, null, null, null)
    {
        Code = "BREACHED_PASSWORD",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_BREACHED_PASSWORD",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode PASSWORD_RECENTLY_USED = new(null, null, null, null)
    {
        Code = "PASSWORD_RECENTLY_USED",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_PASSWORD_RECENTLY_USED",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    /// <summary>
    /// LINK_INTENT_INVALID and IDENTITY_ALREADY_LINKED_TO_ANOTHER_ACCOUNT are the two
    /// account-linking entries. Each is matched only by its exact Code.
    /// </summary>
    public readonly ErrorCode LINK_INTENT_INVALID = new(null, null, null, null)
    {
        Code = "LINK_INTENT_INVALID",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_LINK_INTENT_INVALID",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode IDENTITY_ALREADY_LINKED_TO_ANOTHER_ACCOUNT = new(null, null, null, null)
    {
        Code = "IDENTITY_ALREADY_LINKED_TO_ANOTHER_ACCOUNT",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_IDENTITY_ALREADY_LINKED_TO_ANOTHER_ACCOUNT",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    /// <summary>
    /// Has the same four-property shape as the rest, with Type "Authentication" and the usual
    /// prefix in its Message.
    /// </summary>
    public readonly ErrorCode STEP_UP_VERIFICATION_FAILED = new(null, null, null, null)
    {
        Code = "STEP_UP_VERIFICATION_FAILED",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_STEP_UP_VERIFICATION_FAILED",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    /// <summary>
    /// Starts the organization entries, which run through ORGANIZATION_CHANGED. Their Message still
    /// uses the OBROVIK_PROVIDER_AUTHENTICATION_ prefix and Type stays "Authentication", so nothing but
    /// the Code words sets them apart.
    /// </summary>
    public readonly ErrorCode ORGANIZATION_REQUIRED = new(null, null, null, null)
    {
        Code = "ORGANIZATION_REQUIRED",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_REQUIRED",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode NOT_ORGANIZATION_MEMBER = new(null, null, null, null)
    {
        Code = "NOT_ORGANIZATION_MEMBER",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_NOT_ORGANIZATION_MEMBER",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode ORGANIZATION_NOT_FOUND = new(null, null, null, null)
    {
        Code = "ORGANIZATION_NOT_FOUND",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_NOT_FOUND",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode ORGANIZATION_PERMISSION_DENIED = new(null, null, null, null)
    {
        Code = "ORGANIZATION_PERMISSION_DENIED",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_PERMISSION_DENIED",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    /// <summary>
    /// Like the other organization entries, this carries no organization or member details, since
    /// AdditionalErrorInformation is null.
    /// </summary>
    public readonly ErrorCode ORGANIZATION_LAST_OWNER = new(null, null, null, null)
    {
        Code = "ORGANIZATION_LAST_OWNER",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_LAST_OWNER",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode ORGANIZATION_NAME_INVALID = new(null, null, null, null)
    {
        Code = "ORGANIZATION_NAME_INVALID",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_NAME_INVALID",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode ORGANIZATION_CREATION_DISABLED = new(null, null, null, null)
    {
        Code = "ORGANIZATION_CREATION_DISABLED",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_CREATION_DISABLED",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode ORGANIZATION_CHANGED = new(null, null, null, null)
    {
        Code = "ORGANIZATION_CHANGED",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_CHANGED",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    /// <summary>
    /// Starts the invitation entries. INVITATION_NOT_VALID and INVITATION_EMAIL_MISMATCH use
    /// INVITATION, while INVITE_LIMIT_REACHED uses INVITE. A prefix match on either word alone
    /// misses part of the group.
    /// </summary>
    public readonly ErrorCode INVITATION_NOT_VALID = new(null, null, null, null)
    {
        Code = "INVITATION_NOT_VALID",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_INVITATION_NOT_VALID",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode INVITATION_EMAIL_MISMATCH = new(null, null, null, null)
    {
        Code = "INVITATION_EMAIL_MISMATCH",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_INVITATION_EMAIL_MISMATCH",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    public readonly ErrorCode INVITE_LIMIT_REACHED = new(null, null, null, null)
    {
        Code = "INVITE_LIMIT_REACHED",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_INVITE_LIMIT_REACHED",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    /// <summary>
    /// Sits between the invite and member limit entries. None of the three carries a plan name or a
    /// numeric limit, since AdditionalErrorInformation is null.
    /// </summary>
    public readonly ErrorCode PLAN_DOES_NOT_ALLOW_INVITES = new(null, null, null, null)
    {
        Code = "PLAN_DOES_NOT_ALLOW_INVITES",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_PLAN_DOES_NOT_ALLOW_INVITES",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
    /// <summary>
    /// The last entry and a template for new ones. Pass four nulls to the constructor, then set
    /// Code to the field name, Message to OBROVIK_PROVIDER_AUTHENTICATION_ plus that name, Type to
    /// "Authentication", and AdditionalErrorInformation to null.
    /// </summary>
    public readonly ErrorCode MEMBER_LIMIT_REACHED = new(null, null, null, null)
    {
        Code = "MEMBER_LIMIT_REACHED",
        Message = "OBROVIK_PROVIDER_AUTHENTICATION_MEMBER_LIMIT_REACHED",
        Type = "Authentication",
        AdditionalErrorInformation = null
    };
}
