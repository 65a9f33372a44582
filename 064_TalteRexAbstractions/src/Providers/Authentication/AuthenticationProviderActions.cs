/*
 * Names every operation the authentication provider can be asked to perform, each as a string key
 * that selects the operation. Every key is OBROVIK_PROVIDER_AUTHENTICATION_ followed by the action
 * name in upper snake case; for example, Login maps to OBROVIK_PROVIDER_AUTHENTICATION_LOGIN and
 * LoginSSO to OBROVIK_PROVIDER_AUTHENTICATION_LOGIN_SSO. A fresh instance is built on each access
 * through the ProviderActions extension.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Authentication;

/// <summary>
/// The keys are public, writable instance fields. Assigning one changes only that instance, and the
/// next call to the extension hands back a new object holding the original values.
/// </summary>
public class AuthenticationProviderActions
{
    public string Install = "OBROVIK_PROVIDER_AUTHENTICATION_INSTALL";
    public string CleanOldSessions = "OBROVIK_PROVIDER_AUTHENTICATION_CLEAN_OLD_SESSIONS";
    public string GetUserId = "OBROVIK_PROVIDER_AUTHENTICATION_GET_USER_ID";
    public string GetRoleIds = "OBROVIK_PROVIDER_AUTHENTICATION_GET_ROLE_IDS";
    public string GetScopes = "OBROVIK_PROVIDER_AUTHENTICATION_GET_SCOPES";
    public string ChangeEmail = "OBROVIK_PROVIDER_AUTHENTICATION_CHANGE_EMAIL";
    public string Login = "OBROVIK_PROVIDER_AUTHENTICATION_LOGIN";
    public string LoginSSO = "OBROVIK_PROVIDER_AUTHENTICATION_LOGIN_SSO";
    public string Signup = "OBROVIK_PROVIDER_AUTHENTICATION_SIGNUP";
    public string ResumeLastSession = "OBROVIK_PROVIDER_AUTHENTICATION_RESUME_LAST_SESSION";
    public string Logout = "OBROVIK_PROVIDER_AUTHENTICATION_LOGOUT";
    public string Verify = "OBROVIK_PROVIDER_AUTHENTICATION_VERIFY";
    public string ResetEmail = "OBROVIK_PROVIDER_AUTHENTICATION_RESET_EMAIL";
    public string ResetPassword = "OBROVIK_PROVIDER_AUTHENTICATION_RESET_PASSWORD";
    public string ChangePassword = "OBROVIK_PROVIDER_AUTHENTICATION_CHANGE_PASSWORD";
    public string IsEmailAvailable = "OBROVIK_PROVIDER_AUTHENTICATION_IS_EMAIL_AVAILABLE";
    public string IsUsernameAvailable = "OBROVIK_PROVIDER_AUTHENTICATION_IS_USERNAME_AVAILABLE";
    public string ForgotPassword = "OBROVIK_PROVIDER_AUTHENTICATION_FORGOT_PASSWORD";
    public string GetSettings = "OBROVIK_PROVIDER_AUTHENTICATION_GET_SETTINGS";
    public string GetUserProfile = "OBROVIK_PROVIDER_AUTHENTICATION_GET_USER_PROFILE";
    public string SearchUsers = "OBROVIK_PROVIDER_AUTHENTICATION_SEARCH_USERS";
    public string GetUsersByIds = "OBROVIK_PROVIDER_AUTHENTICATION_GET_USERS_BY_IDS";
    public string ListUsers = "OBROVIK_PROVIDER_AUTHENTICATION_LIST_USERS";
    public string GetCurrentAccount = "OBROVIK_PROVIDER_AUTHENTICATION_GET_CURRENT_ACCOUNT";
    public string UpdateCurrentAccount = "OBROVIK_PROVIDER_AUTHENTICATION_UPDATE_CURRENT_ACCOUNT";
    public string UpsertCurrentUserProfile = "OBROVIK_PROVIDER_AUTHENTICATION_UPSERT_CURRENT_USER_PROFILE";
    public string GetUserProfileById = "OBROVIK_PROVIDER_AUTHENTICATION_GET_USER_PROFILE_BY_ID";
    public string ListRoles = "OBROVIK_PROVIDER_AUTHENTICATION_LIST_ROLES";
    public string FindUserIdByEmail = "OBROVIK_PROVIDER_AUTHENTICATION_FIND_USER_ID_BY_EMAIL";
    public string GetUserAccessInfo = "OBROVIK_PROVIDER_AUTHENTICATION_GET_USER_ACCESS_INFO";
    public string GetUserAccountById = "OBROVIK_PROVIDER_AUTHENTICATION_GET_USER_ACCOUNT_BY_ID";
    /// <summary>
    /// Action keys and the error and success Message strings all use the
    /// OBROVIK_PROVIDER_AUTHENTICATION_ prefix, so the prefix alone cannot tell a key from a message;
    /// only the rest of the string, such as REFRESH_TOKEN here, identifies it.
    /// </summary>
    public string RefreshToken = "OBROVIK_PROVIDER_AUTHENTICATION_REFRESH_TOKEN";
    public string VerifyToken = "OBROVIK_PROVIDER_AUTHENTICATION_VERIFY_TOKEN";
    public string CreateLinkIntent = "OBROVIK_PROVIDER_AUTHENTICATION_CREATE_LINK_INTENT";
    public string LinkExternalIdentity = "OBROVIK_PROVIDER_AUTHENTICATION_LINK_EXTERNAL_IDENTITY";
}

public static class AuthenticationProviderActionsExtension
{
    public static AuthenticationProviderActions Authentication(this ProviderActions ev)
    {
        // Allocates a new AuthenticationProviderActions with its 35 keys on each call.
        return new AuthenticationProviderActions();
    }
}
