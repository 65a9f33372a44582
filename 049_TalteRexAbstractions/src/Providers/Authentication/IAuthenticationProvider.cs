/*
 * Declares the operations every authentication back end must supply, and gives the organization,
 * invitation, plan, billing and administrator operations default bodies. Most members return a
 * Task of APIResult and take a dynamic payload, so the field names and types inside it are checked
 * only at run time by the implementation. A back end implements the abstract members and overrides
 * only the defaulted ones it supports; the rest answer with a generic error through one private
 * helper. No state is held here.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Authentication;

public interface IAuthenticationProvider
{
    public Task<APIResult> GetSettings();
    public Task<APIResult> Signup(dynamic user);
    public Task<APIResult> Login(dynamic obj);
    public Task<APIResult> LoginSSO(dynamic obj, ActionCallerContext context);
    public Task<APIResult> ResumeLastSession();
    public Task<APIResult> GetUserInformation();
    public Task<APIResult> LoadSessionUsingJwt(ClaimsPrincipal user);
    public Task<APIResult> Verify(dynamic obj);
    public Task<APIResult> ForgotPassword(dynamic obj);
    public Task<APIResult> ChangeEmail(dynamic obj);
    public Task<APIResult> ResetPassword(dynamic obj);
    public Task<APIResult> ChangePassword(dynamic obj);
    public Task<APIResult> ResetEmail(dynamic obj);
    /// <summary>
    /// CleanOldSessions returns a bare Task, so its success or failure shows only as completion or
    /// a faulted task, never as an APIResult.
    /// </summary>
    public Task CleanOldSessions();
    /// <summary>
    /// RefreshToken is the only member whose task carries dynamic instead of APIResult, so callers
    /// must handle whatever shape the back end returns.
    /// </summary>
    public Task<dynamic> RefreshToken(dynamic obj);
    public Task<APIResult> Logout();
    public Task<APIResult> IsEmailAvailable(dynamic obj);
    public Task<APIResult> IsUsernameAvailable(dynamic obj);
    public Task<APIResult> GetUserProfile();
    public Task<APIResult> SearchUsers(dynamic obj);
    public Task<APIResult> GetUsersByIds(dynamic obj);
    public Task<APIResult> ListUsers(dynamic obj);
    public Task<APIResult> GetCurrentAccount();
    public Task<APIResult> UpdateCurrentAccount(dynamic obj);
    public Task<APIResult> UpsertCurrentUserProfile(dynamic obj);
    public Task<APIResult> GetUserProfileById(dynamic obj);
    public Task<APIResult> ListRoles();
    public Task<APIResult> FindUserIdByEmail(dynamic obj);
    public Task<APIResult> GetUserAccessInfo(dynamic obj);
    public Task<APIResult> GetUserAccountById(dynamic obj);

    /// <summary>
    /// These three return APIResult directly rather than a Task, so an implementation must produce
    /// the answer without awaiting anything.
    /// </summary>
    public APIResult GetUserId(dynamic obj);
    public APIResult GetRoleIds(dynamic obj);
    public APIResult GetScopes(dynamic obj);

    public Task<APIResult> VerifyToken();

    /// <summary>
    /// From here on, the members are C# default interface implementations. They apply only when the
    /// back end does not override them, and they are reached through an IAuthenticationProvider
    /// reference, not through a variable typed as the implementing class. Unlike the members above,
    /// they take object rather than dynamic payloads.
    /// </summary>
    public Task<APIResult> GetMyOrganizations() => NotSupported(nameof(GetMyOrganizations));
    public Task<APIResult> GetActiveOrganization() => NotSupported(nameof(GetActiveOrganization));
    public Task<APIResult> GetDefaultOrganization() => NotSupported(nameof(GetDefaultOrganization));
    public Task<APIResult> IsOrganizationMember(object obj) => NotSupported(nameof(IsOrganizationMember));
    public Task<APIResult> GetUserOrganizations(object obj) => NotSupported(nameof(GetUserOrganizations));
    public Task<APIResult> SwitchOrganization(object obj) => NotSupported(nameof(SwitchOrganization));
    public Task<APIResult> CreateOrganization(object obj) => NotSupported(nameof(CreateOrganization));
    public Task<APIResult> UpdateOrganization(object obj) => NotSupported(nameof(UpdateOrganization));
    public Task<APIResult> GetOrganizationMembers() => NotSupported(nameof(GetOrganizationMembers));
    public Task<APIResult> UpdateOrganizationMemberRole(object obj) => NotSupported(nameof(UpdateOrganizationMemberRole));
    public Task<APIResult> UpdateOrganizationMemberRoles(object obj) => NotSupported(nameof(UpdateOrganizationMemberRoles));
    public Task<APIResult> SetOrganizationOwner(object obj) => NotSupported(nameof(SetOrganizationOwner));
    public Task<APIResult> RemoveOrganizationMember(object obj) => NotSupported(nameof(RemoveOrganizationMember));
    public Task<APIResult> LeaveOrganization() => NotSupported(nameof(LeaveOrganization));
    public Task<APIResult> InviteToOrganization(object obj) => NotSupported(nameof(InviteToOrganization));
    public Task<APIResult> GetOrganizationInvitations() => NotSupported(nameof(GetOrganizationInvitations));
    public Task<APIResult> RevokeOrganizationInvitation(object obj) => NotSupported(nameof(RevokeOrganizationInvitation));
    public Task<APIResult> GetMyOrganizationInvitations() => NotSupported(nameof(GetMyOrganizationInvitations));
    public Task<APIResult> GetOrganizationInvitation(object obj) => NotSupported(nameof(GetOrganizationInvitation));
    public Task<APIResult> AcceptOrganizationInvitation(object obj) => NotSupported(nameof(AcceptOrganizationInvitation));
    public Task<APIResult> DeclineOrganizationInvitation(object obj) => NotSupported(nameof(DeclineOrganizationInvitation));
    public Task<APIResult> GetAllOrganizations() => NotSupported(nameof(GetAllOrganizations));
    public Task<APIResult> GetOrganizationPlan(object obj) => NotSupported(nameof(GetOrganizationPlan));
    public Task<APIResult> SetOrganizationPlan(object obj) => NotSupported(nameof(SetOrganizationPlan));
    public Task<APIResult> SetOrganizationBilling(object obj) => NotSupported(nameof(SetOrganizationBilling));
    public Task<APIResult> CreateShadowOrganization(object obj) => NotSupported(nameof(CreateShadowOrganization));
    public Task<APIResult> ImportOrganizationMember(object obj) => NotSupported(nameof(ImportOrganizationMember));
    public Task<APIResult> GetSystemAdministrators() => NotSupported(nameof(GetSystemAdministrators));
    public Task<APIResult> SetSystemAdministrator(object obj) => NotSupported(nameof(SetSystemAdministrator));

    /// <summary>
    /// Wraps the generic error result in an already completed task, so no async work runs. Using
    /// nameof keeps the text in step with method renames. For example, a GetAllOrganizations call
    /// that no back end overrides yields the GENERIC result with the text "GetAllOrganizations is
    /// not supported by this authentication provider".
    /// </summary>
    private static Task<APIResult> NotSupported(string action) => Task.FromResult(
        ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"{action} is not supported by this authentication provider"));
}
