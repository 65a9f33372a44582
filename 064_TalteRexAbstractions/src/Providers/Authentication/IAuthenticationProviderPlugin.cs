/*
 * Defines the contract that an authentication provider plugin implements: signup, login and SSO,
 * sessions and tokens, password and email changes, user and profile lookup, claim reading,
 * identity linking, and organization membership, invitations, plans and administrators. Apart from
 * CleanOldSessions and RefreshToken, every member returns an APIResult, either inside a Task or,
 * for the claim readers, directly. Nine members have default bodies that report a GENERIC
 * not-supported error, so an implementation may omit them. Every other member has no body and must
 * be implemented.
 */
using System.Security.Claims;
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Authentication
{
    public interface IAuthenticationProviderPlugin
    {
        Task<APIResult> Signup(SignupModel user);

        Task<APIResult> Login(string username, string email, string password);

        /// <summary>
        /// Unlike most members, this one receives the caller context as an argument, as
        /// LinkExternalIdentity does.
        /// </summary>
        Task<APIResult> LoginSSO(LoginSSOModel request, ActionCallerContext context);

        /// <summary>
        /// Default body: returns an already completed task holding the GENERIC error result with a
        /// not-supported message, so callers get a failed APIResult rather than an exception. As a
        /// default interface member it is not visible on the implementing class type, and a class
        /// that declares its own ListUsers replaces it.
        /// </summary>
        Task<APIResult> ListUsers(ListUsersModel request)
        {
            return Task.FromResult(
                ErrorCodes
                .Get()
                .Generic()
                .GENERIC
                .GetAPIResult("ListUsers is not supported by this authentication plugin"));
        }

        /// <summary>
        /// ResumeLastSession, GetUserInformation, Logout and several other members take no
        /// arguments, so whatever identifies the caller has to reach the implementation outside the
        /// parameters.
        /// </summary>
        Task<APIResult> ResumeLastSession();

        Task<APIResult> GetUserInformation();

        Task<APIResult> LoadSessionUsingJwt(Guid Id);

        Task<APIResult> Verify(string token);

        Task<APIResult> ForgotPassword(string email);

        Task<APIResult> ChangeEmail(ChangeEmailModel request);

        Task<APIResult> ResetPassword(ResetPasswordModel request);

        Task<APIResult> ChangePassword(ChangePasswordModel request);

        Task<APIResult> ResetEmail(string token);

        /// <summary>
        /// Returns a plain Task with no APIResult, so completion or an exception is its only
        /// outcome.
        /// </summary>
        Task CleanOldSessions();

        /// <summary>
        /// Returns Task&lt;object&gt; rather than Task&lt;APIResult&gt;, so callers must handle
        /// whatever shape the implementation produces.
        /// </summary>
        Task<object> RefreshToken(RefreshTokenModel parameters);

        Task<APIResult> Logout();

        Task<APIResult> IsEmailAvailable(string email);

        Task<APIResult> IsUsernameAvailable(string username);

        /// <summary>
        /// Same not-supported default as ListUsers; the message names this method, so one failing
        /// call can be told apart from another.
        /// </summary>
        Task<APIResult> GetCurrentAccount()
        {
            return Task.FromResult(
                ErrorCodes
                .Get()
                .Generic()
                .GENERIC
                .GetAPIResult("GetCurrentAccount is not supported by this authentication plugin"));
        }

        /// <summary>
        /// This member also defaults to the GENERIC not-supported result, as do the profile,
        /// account, access-info, email-lookup and role members below.
        /// </summary>
        Task<APIResult> UpdateCurrentAccount(UpdateCurrentAccountModel request)
        {
            return Task.FromResult(
                ErrorCodes
                .Get()
                .Generic()
                .GENERIC
                .GetAPIResult("UpdateCurrentAccount is not supported by this authentication plugin"));
        }

        Task<APIResult> GetUserProfile();

        Task<APIResult> SearchUsers(SearchUsersModel request);

        Task<APIResult> GetUsersByIds(GetUsersByIdsModel request);

        Task<APIResult> UpsertCurrentUserProfile(UpsertCurrentUserProfileModel request)
        {
            return Task.FromResult(
                ErrorCodes
                .Get()
                .Generic()
                .GENERIC
                .GetAPIResult("UpsertCurrentUserProfile is not supported by this authentication plugin"));
        }

        Task<APIResult> GetUserProfileById(GetUserProfileByIdModel request)
        {
            return Task.FromResult(
                ErrorCodes
                .Get()
                .Generic()
                .GENERIC
                .GetAPIResult("GetUserProfileById is not supported by this authentication plugin"));
        }

        Task<APIResult> GetUserAccountById(GetUserAccountByIdModel request)
        {
            return Task.FromResult(
                ErrorCodes
                .Get()
                .Generic()
                .GENERIC
                .GetAPIResult("GetUserAccountById is not supported by this authentication plugin"));
        }

        Task<APIResult> GetUserAccessInfo(GetUserAccessInfoModel request)
        {
            return Task.FromResult(
                ErrorCodes
                .Get()
                .Generic()
                .GENERIC
                .GetAPIResult("GetUserAccessInfo is not supported by this authentication plugin"));
        }

        Task<APIResult> FindUserIdByEmail(FindUserIdByEmailModel request)
        {
            return Task.FromResult(
                ErrorCodes
                .Get()
                .Generic()
                .GENERIC
                .GetAPIResult("FindUserIdByEmail is not supported by this authentication plugin"));
        }

        Task<APIResult> ListRoles()
        {
            return Task.FromResult(
                ErrorCodes
                .Get()
                .Generic()
                .GENERIC
                .GetAPIResult("ListRoles is not supported by this authentication plugin"));
        }
        /// <summary>
        /// The claim readers are synchronous, take the ClaimsPrincipal as an argument and return an
        /// APIResult directly; none of them has a default body.
        /// </summary>
        APIResult GetUserId(ClaimsPrincipal user);

        APIResult GetRoleIds(ClaimsPrincipal user);

        APIResult GetIsEmailVerified(ClaimsPrincipal user);

        /// <summary>
        /// The attribute arrives as a plain string, so the implementation decides which values it
        /// accepts.
        /// </summary>
        APIResult GetClaimByPolicyAttribute(ClaimsPrincipal user, string attribute);

        APIResult GetScopes(ClaimsPrincipal user);

        APIResult GetIsRootUser(ClaimsPrincipal user);

        Task<APIResult> VerifyToken();

        /// <summary>
        /// Of the two linking members, only LinkExternalIdentity receives the ActionCallerContext.
        /// </summary>
        Task<APIResult> CreateLinkIntent(CreateLinkIntentModel request);

        Task<APIResult> LinkExternalIdentity(LinkExternalIdentityModel request, ActionCallerContext context);

        /// <summary>
        /// None of the organization members below has a default body, so every implementation must
        /// supply each of them, even if only to return an error result.
        /// </summary>
        Task<APIResult> GetMyOrganizations();
        Task<APIResult> GetActiveOrganization();
        Task<APIResult> GetDefaultOrganization();
        Task<APIResult> IsOrganizationMember(IsOrganizationMemberModel request);
        Task<APIResult> GetUserOrganizations(GetUserOrganizationsModel request);
        Task<APIResult> SwitchOrganization(SwitchOrganizationModel request);
        Task<APIResult> CreateOrganization(CreateOrganizationModel request);
        Task<APIResult> UpdateOrganization(UpdateOrganizationModel request);
        Task<APIResult> GetOrganizationMembers();
        Task<APIResult> UpdateOrganizationMemberRole(UpdateOrganizationMemberRoleModel request);
        Task<APIResult> UpdateOrganizationMemberRoles(UpdateOrganizationMemberRolesModel request);
        Task<APIResult> SetOrganizationOwner(SetOrganizationOwnerModel request);
        Task<APIResult> RemoveOrganizationMember(OrganizationMembershipModel request);
        Task<APIResult> LeaveOrganization();
        Task<APIResult> InviteToOrganization(InviteToOrganizationModel request);
        Task<APIResult> GetOrganizationInvitations();
        Task<APIResult> RevokeOrganizationInvitation(OrganizationInvitationIdModel request);
        Task<APIResult> GetMyOrganizationInvitations();
        Task<APIResult> GetOrganizationInvitation(OrganizationInvitationTokenModel request);
        Task<APIResult> AcceptOrganizationInvitation(RespondToOrganizationInvitationModel request);
        Task<APIResult> DeclineOrganizationInvitation(RespondToOrganizationInvitationModel request);
        /// <summary>
        /// Takes no filter, unlike GetUserOrganizations, which takes a request model.
        /// </summary>
        Task<APIResult> GetAllOrganizations();
        Task<APIResult> GetOrganizationPlan(GetOrganizationPlanModel request);
        Task<APIResult> SetOrganizationPlan(SetOrganizationPlanModel request);
        Task<APIResult> SetOrganizationBilling(SetOrganizationBillingModel request);
        Task<APIResult> CreateShadowOrganization(CreateShadowOrganizationModel request);
        Task<APIResult> ImportOrganizationMember(ImportOrganizationMemberModel request);
        Task<APIResult> GetSystemAdministrators();
        Task<APIResult> SetSystemAdministrator(SetSystemAdministratorModel request);
     }
}
