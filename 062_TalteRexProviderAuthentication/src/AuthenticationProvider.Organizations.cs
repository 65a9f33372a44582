/*
 * Exposes the workspace's organization operations as provider methods that each take a loosely
 * typed payload and return an APIResult. Nearly every method follows one path: deserialize the
 * payload into its request model, substitute a fresh empty model when that yields null, and hand
 * the model to CallPlugin with a lambda naming the matching backend call. Methods without a
 * payload only choose the backend call. SetDefaultOrganization alone has its own logic: it checks
 * the calling component's permission first, then passes the requested organization id to
 * MoveDefaultOrganizationFlagAsync.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Authorization;

namespace TalteRex.Provider.Authentication;

/// <summary>The TalteRex.Provider.Authentication provider implementation.</summary>
public partial class AuthenticationProvider : TalteRexProviderBase, IAuthenticationProvider
{
    // Blueprint Q20: the Authentication data stays outside isolation.
    private static readonly (string collection, string isolation, string reason)[] IsolationDeclarations =
    [
        ("OBROVIK_PROVIDER_AUTHENTICATION_AUTH_AUDIT_LOG", "None", "Authentication data, read before an organization is open (sign-in, organization switch, invitations); stays outside isolation (blueprint Q20)."),
        ("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_INVITATIONS", "None", "Authentication data, read before an organization is open (sign-in, organization switch, invitations); stays outside isolation (blueprint Q20)."),
        ("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_MEMBERS", "None", "Authentication data, read before an organization is open (sign-in, organization switch, invitations); stays outside isolation (blueprint Q20)."),
        ("OBROVIK_PROVIDER_AUTHENTICATION_ROLES", "None", "Authentication data, read before an organization is open (sign-in, organization switch, invitations); stays outside isolation (blueprint Q20)."),
    ];

    /// <summary>
    /// Matched case-insensitively, so a component code in any letter case, such as
    /// obrovik_app_digital_wallet, counts as a member of this set.
    /// </summary>
    private static readonly HashSet<string> BillingComponents = new(StringComparer.OrdinalIgnoreCase)
    {
        "OBROVIK_APP_DIGITAL_WALLET",
    };

    /// <inheritdoc />
    public async Task<APIResult> SetDefaultOrganization(object? obj, ActionCallerContext caller)
    {
        // Only a user caller, whose ComponentCode carries the user's GUID, yields an id to check.
        // A null caller, another caller type, or a code such as "abc" that fails TryParse all give
        // Guid.Empty, which the next check treats as having no component to verify.
        var callerComponentId = caller?.Type == CallerType.User && Guid.TryParse(caller.ComponentCode, out var callerId)
            ? callerId
            : Guid.Empty;
        // The lookup asks whether the calling component holds the set-default permission code
        // under the authentication provider code. When the id is Guid.Empty, the && short-circuits
        // and HasAsync is never called, so the request goes straight on to deserialization.
        if (callerComponentId != Guid.Empty && !await InstanceAccess.HasAsync(_componentContext, callerComponentId, "OBROVIK_PROVIDER_AUTHENTICATION_SET_DEFAULT_ORGANIZATION", "OBROVIK_PROVIDER_AUTHENTICATION"))
        {
            // Returning here leaves the payload unread and the default flag untouched. The denial
            // is reported as an APIResult built from the authentication error-code set, not as an
            // exception.
            return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get()).ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
        }

        // Unlike the other payload methods, no empty model is substituted here, so a null result
        // is carried forward as null.
        var request = ActionHelper.DeserializeSingleValue<SwitchOrganizationModel>(obj);
        // When the request is null, the null-conditional access and ?? give Guid.Empty, so the
        // helper always receives a Guid rather than a null request.
        return await MoveDefaultOrganizationFlagAsync(request?.OrganizationId ?? Guid.Empty);
    }

    /// <inheritdoc />
    public async Task<APIResult> GetMyOrganizations() => await CallPlugin(p => p.GetMyOrganizations());
    /// <inheritdoc />
    public async Task<APIResult> GetActiveOrganization() => await CallPlugin(p => p.GetActiveOrganization());
    /// <inheritdoc />
    public async Task<APIResult> GetDefaultOrganization() => await CallPlugin(p => p.GetDefaultOrganization());
    /// <inheritdoc />
    public async Task<APIResult> IsOrganizationMember(object? obj) { var request = ActionHelper.DeserializeSingleValue<IsOrganizationMemberModel>(obj) ?? new IsOrganizationMemberModel(); return await CallPlugin(p => p.IsOrganizationMember(request)); }
    /// <inheritdoc />
    public async Task<APIResult> GetUserOrganizations(object? obj) { var request = ActionHelper.DeserializeSingleValue<GetUserOrganizationsModel>(obj) ?? new GetUserOrganizationsModel(); return await CallPlugin(p => p.GetUserOrganizations(request)); }
    /// <inheritdoc />
    public async Task<APIResult> SwitchOrganization(object? obj) { var request = ActionHelper.DeserializeSingleValue<SwitchOrganizationModel>(obj) ?? new SwitchOrganizationModel(); return await CallPlugin(p => p.SwitchOrganization(request)); }
    /// <inheritdoc />
    public async Task<APIResult> CreateOrganization(object? obj) { var request = ActionHelper.DeserializeSingleValue<CreateOrganizationModel>(obj) ?? new CreateOrganizationModel(); return await CallPlugin(p => p.CreateOrganization(request)); }
    /// <inheritdoc />
    public async Task<APIResult> UpdateOrganization(object? obj) { var request = ActionHelper.DeserializeSingleValue<UpdateOrganizationModel>(obj) ?? new UpdateOrganizationModel(); return await CallPlugin(p => p.UpdateOrganization(request)); }
    /// <inheritdoc />
    public async Task<APIResult> GetOrganizationMembers() => await CallPlugin(p => p.GetOrganizationMembers());
    /// <inheritdoc />
    public async Task<APIResult> UpdateOrganizationMemberRole(object? obj) { var request = ActionHelper.DeserializeSingleValue<UpdateOrganizationMemberRoleModel>(obj) ?? new UpdateOrganizationMemberRoleModel(); return await CallPlugin(p => p.UpdateOrganizationMemberRole(request)); }
    /// <inheritdoc />
    public async Task<APIResult> RemoveOrganizationMember(object? obj) { var request = ActionHelper.DeserializeSingleValue<OrganizationMembershipModel>(obj) ?? new OrganizationMembershipModel(); return await CallPlugin(p => p.RemoveOrganizationMember(request)); }
    /// <inheritdoc />
    public async Task<APIResult> LeaveOrganization() => await CallPlugin(p => p.LeaveOrganization());
    /// <inheritdoc />
    public async Task<APIResult> InviteToOrganization(object? obj) { var request = ActionHelper.DeserializeSingleValue<InviteToOrganizationModel>(obj) ?? new InviteToOrganizationModel(); return await CallPlugin(p => p.InviteToOrganization(request)); }
    /// <inheritdoc />
    public async Task<APIResult> GetOrganizationInvitations() => await CallPlugin(p => p.GetOrganizationInvitations());
    /// <inheritdoc />
    public async Task<APIResult> RevokeOrganizationInvitation(object? obj) { var request = ActionHelper.DeserializeSingleValue<OrganizationInvitationIdModel>(obj) ?? new OrganizationInvitationIdModel(); return await CallPlugin(p => p.RevokeOrganizationInvitation(request)); }
    /// <inheritdoc />
    public async Task<APIResult> GetMyOrganizationInvitations() => await CallPlugin(p => p.GetMyOrganizationInvitations());
    /// <inheritdoc />
    public async Task<APIResult> GetOrganizationInvitation(object? obj) { var request = ActionHelper.DeserializeSingleValue<OrganizationInvitationTokenModel>(obj) ?? new OrganizationInvitationTokenModel(); return await CallPlugin(p => p.GetOrganizationInvitation(request)); }
    /// <inheritdoc />
    public async Task<APIResult> AcceptOrganizationInvitation(object? obj) { var request = ActionHelper.DeserializeSingleValue<RespondToOrganizationInvitationModel>(obj) ?? new RespondToOrganizationInvitationModel(); return await CallPlugin(p => p.AcceptOrganizationInvitation(request)); }
    /// <inheritdoc />
    public async Task<APIResult> DeclineOrganizationInvitation(object? obj) { var request = ActionHelper.DeserializeSingleValue<RespondToOrganizationInvitationModel>(obj) ?? new RespondToOrganizationInvitationModel(); return await CallPlugin(p => p.DeclineOrganizationInvitation(request)); }
    /// <inheritdoc />
    public async Task<APIResult> GetAllOrganizations() => await CallPlugin(p => p.GetAllOrganizations());
}
