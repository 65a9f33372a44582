/*
 * Supplies the string keys that name each authentication provider action, reached through an
 * Authentication() extension on ProviderActions in a chained form. Every key is the action name in
 * upper snake case behind the fixed prefix OBROVIK_PROVIDER_AUTHENTICATION_. Most keys share their
 * name with an IAuthenticationProvider method, for example Login and
 * OBROVIK_PROVIDER_AUTHENTICATION_LOGIN. No state is shared between callers, because each call to the
 * extension builds a fresh object.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Authentication;

/// <summary>
/// Holds the keys as instance fields rather than constants, so a key can only be read through an
/// instance, which the extension below supplies. The fields are assignable, but every
/// Authentication() call returns a new object, so a value written on one instance is not seen by
/// the next caller.
/// </summary>
public class AuthenticationProviderActions
{
    /// <summary>
    /// Upkeep keys come before the per-user keys. CleanOldSessions names the interface method that
    /// returns a bare Task instead of an APIResult.
    /// </summary>
    public string Install = "OBROVIK_PROVIDER_AUTHENTICATION_INSTALL";
    public string CleanOldSessions = "OBROVIK_PROVIDER_AUTHENTICATION_CLEAN_OLD_SESSIONS";

    /// <summary>
    /// GetUserId, GetRoleIds and GetScopes name the three interface methods that answer
    /// synchronously with a plain APIResult rather than a Task.
    /// </summary>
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
    /// RefreshToken names the one interface method whose task carries a dynamic value rather than
    /// an APIResult. Code that dispatches this key therefore cannot read its answer the way it
    /// reads the others.
    /// </summary>
    public string RefreshToken = "OBROVIK_PROVIDER_AUTHENTICATION_REFRESH_TOKEN";
    public string VerifyToken = "OBROVIK_PROVIDER_AUTHENTICATION_VERIFY_TOKEN";
    public string CreateLinkIntent = "OBROVIK_PROVIDER_AUTHENTICATION_CREATE_LINK_INTENT";
    public string LinkExternalIdentity = "OBROVIK_PROVIDER_AUTHENTICATION_LINK_EXTERNAL_IDENTITY";
    /// <summary>
    /// Keys from here on name the organization, invitation, plan, billing and administrator
    /// operations. Their interface methods answer with a not-supported error unless a back end
    /// overrides them, so the presence of a key here does not mean every back end can serve it.
    /// </summary>
    public string GetMyOrganizations = "OBROVIK_PROVIDER_AUTHENTICATION_GET_MY_ORGANIZATIONS";
    public string GetActiveOrganization = "OBROVIK_PROVIDER_AUTHENTICATION_GET_ACTIVE_ORGANIZATION";
    public string GetDefaultOrganization = "OBROVIK_PROVIDER_AUTHENTICATION_GET_DEFAULT_ORGANIZATION";
    public string IsOrganizationMember = "OBROVIK_PROVIDER_AUTHENTICATION_IS_ORGANIZATION_MEMBER";
    public string GetUserOrganizations = "OBROVIK_PROVIDER_AUTHENTICATION_GET_USER_ORGANIZATIONS";
    public string SwitchOrganization = "OBROVIK_PROVIDER_AUTHENTICATION_SWITCH_ORGANIZATION";
    public string CreateOrganization = "OBROVIK_PROVIDER_AUTHENTICATION_CREATE_ORGANIZATION";
    public string UpdateOrganization = "OBROVIK_PROVIDER_AUTHENTICATION_UPDATE_ORGANIZATION";
    public string GetOrganizationMembers = "OBROVIK_PROVIDER_AUTHENTICATION_GET_ORGANIZATION_MEMBERS";
    public string UpdateOrganizationMemberRole = "OBROVIK_PROVIDER_AUTHENTICATION_UPDATE_ORGANIZATION_MEMBER_ROLE";
    public string UpdateOrganizationMemberRoles = "OBROVIK_PROVIDER_AUTHENTICATION_UPDATE_ORGANIZATION_MEMBER_ROLES";
    public string SetOrganizationOwner = "OBROVIK_PROVIDER_AUTHENTICATION_SET_ORGANIZATION_OWNER";
    public string RemoveOrganizationMember = "OBROVIK_PROVIDER_AUTHENTICATION_REMOVE_ORGANIZATION_MEMBER";
    public string LeaveOrganization = "OBROVIK_PROVIDER_AUTHENTICATION_LEAVE_ORGANIZATION";
    public string InviteToOrganization = "OBROVIK_PROVIDER_AUTHENTICATION_INVITE_TO_ORGANIZATION";
    public string GetOrganizationInvitations = "OBROVIK_PROVIDER_AUTHENTICATION_GET_ORGANIZATION_INVITATIONS";
    public string RevokeOrganizationInvitation = "OBROVIK_PROVIDER_AUTHENTICATION_REVOKE_ORGANIZATION_INVITATION";
    public string GetMyOrganizationInvitations = "OBROVIK_PROVIDER_AUTHENTICATION_GET_MY_ORGANIZATION_INVITATIONS";
    public string GetOrganizationInvitation = "OBROVIK_PROVIDER_AUTHENTICATION_GET_ORGANIZATION_INVITATION";
    public string AcceptOrganizationInvitation = "OBROVIK_PROVIDER_AUTHENTICATION_ACCEPT_ORGANIZATION_INVITATION";
    public string DeclineOrganizationInvitation = "OBROVIK_PROVIDER_AUTHENTICATION_DECLINE_ORGANIZATION_INVITATION";
    public string GetAllOrganizations = "OBROVIK_PROVIDER_AUTHENTICATION_GET_ALL_ORGANIZATIONS";
    public string GetOrganizationPlan = "OBROVIK_PROVIDER_AUTHENTICATION_GET_ORGANIZATION_PLAN";
    public string SetOrganizationPlan = "OBROVIK_PROVIDER_AUTHENTICATION_SET_ORGANIZATION_PLAN";
    public string SetOrganizationBilling = "OBROVIK_PROVIDER_AUTHENTICATION_SET_ORGANIZATION_BILLING";
    public string CreateShadowOrganization = "OBROVIK_PROVIDER_AUTHENTICATION_CREATE_SHADOW_ORGANIZATION";
    public string ImportOrganizationMember = "OBROVIK_PROVIDER_AUTHENTICATION_IMPORT_ORGANIZATION_MEMBER";
    public string GetSystemAdministrators = "OBROVIK_PROVIDER_AUTHENTICATION_GET_SYSTEM_ADMINISTRATORS";
    public string SetSystemAdministrator = "OBROVIK_PROVIDER_AUTHENTICATION_SET_SYSTEM_ADMINISTRATOR";
}

public static class AuthenticationProviderActionsExtension
{
    /// <summary>
    /// Builds a new AuthenticationProviderActions on every call. The key values are fixed
    /// initializers, so every instance reads the same keys unless a caller has assigned a field on
    /// its own copy.
    /// </summary>
    public static AuthenticationProviderActions Authentication(this ProviderActions ev)
    {
        return new AuthenticationProviderActions();
    }
}
