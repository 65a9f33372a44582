/*
 * Manages organization membership for the signed-in caller: changing a member's role, removing a
 * member, leaving, inviting people by email and listing pending invitations. Most methods start
 * from the caller's active membership via RequireActiveMembershipAsync and check permissions with
 * CanManageMemberAsync and MayHandleRoleLevelsAsync before writing anything. Removing a member and
 * leaving both go through RemoveMembershipAsync, which reserves an owner-count change before
 * deleting the row and gives it back if the delete fails. Each public method turns a
 * TalteRexException into its own APIResult, and logs any other exception before returning a
 * generic error that carries its message.
 */
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;

namespace TalteRex.Plugin.Authentication.Identity;

public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
{
    /// <summary>
    /// Normalizes the requested role and finds the target membership inside the caller's
    /// organization. It checks that the caller may manage that member, then sets the owner flag.
    /// Last, it adds or removes the organization's admin role so that Owner and Admin hold it and
    /// other roles do not.
    /// </summary>
    public async Task<APIResult> UpdateOrganizationMemberRole(UpdateOrganizationMemberRoleModel request)
    {
        try
        {
            var (userId, organization, membership) = await RequireActiveMembershipAsync();
            var organizationId = IdOf(organization, "Id");
            // An unrecognized role normalizes to null and is answered with ORGANIZATION_NOT_FOUND,
            // the same error as a missing target.
            var newRole = OrganizationRoles.Normalize(request?.Role);
            var target = await MembershipInOrganizationAsync(
                organizationId,
                request?.MembershipId ?? Guid.Empty
            );
            if (newRole == null || target == null)
            {
                return AuthenticationErrorCodesExtension
                    .Authentication(ErrorCodes.Get())
                    .ORGANIZATION_NOT_FOUND.GetAPIResult();
            }
            if (!await CanManageMemberAsync(userId, membership, target))
            {
                return AuthenticationErrorCodesExtension
                    .Authentication(ErrorCodes.Get())
                    .ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
            }

            // Every role change passes through SetOrganizationOwner, so moving an Owner to any
            // other role sends IsOwner false. Its failure is returned unchanged, before any role
            // ids are touched.
            var change = await SetOrganizationOwner(new SetOrganizationOwnerModel
            {
                MembershipId = IdOf(target, "Id"),
                IsOwner = newRole == "Owner",
            });
            if (!change.Success)
            {
                return change;
            }

            var targetUserId = IdOf(target, UserRoleName);
            var roles = await RolesOfOrganizationAsync(organizationId);
            // Matches the admin role by name, ignoring case. If the organization has none, this
            // yields Guid.Empty and the role sync below is skipped.
            var organizationAdmin = roles
                .Where(r => string.Equals(TextOf(r, "Name"), OrganizationAdminRoleName, StringComparison.OrdinalIgnoreCase))
                .Select(r => IdOf(r, "Id"))
                .FirstOrDefault();

            var roleIds = await RoleIdsInOrganizationAsync(targetUserId, organizationId);
            var shouldBeOrganizationAdmin = newRole == "Owner" || newRole == AdminRoleName;
            // Writes only when the current holding differs from the wanted one. Example: a target
            // holding the admin role who is set to "Member" gives shouldBeOrganizationAdmin false
            // and Contains true, so the role is removed. An Admin who already holds it causes no
            // write.
            if (organizationAdmin != Guid.Empty && shouldBeOrganizationAdmin != roleIds.Contains(organizationAdmin))
            {
                if (shouldBeOrganizationAdmin)
                {
                    roleIds.Add(organizationAdmin);
                }
                else
                {
                    roleIds.Remove(organizationAdmin);
                }

                // A failure here is returned as is, and the owner flag set above has already been
                // applied by then.
                var roleUpdate = await UpdateOrganizationMemberRoles(new UpdateOrganizationMemberRolesModel
                {
                    MembershipId = IdOf(target, "Id"),
                    RoleIds = roleIds,
                });
                if (!roleUpdate.Success)
                {
                    return roleUpdate;
                }
            }

            // On success, Data carries the membership id, not the user id.
            return new APIResult { Success = true, Data = IdOf(target, "Id") };
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            // Any exception that is not a TalteRexException is logged, and its message goes back
            // to the caller inside the generic error.
            _logger.LogError(ex, ex.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Besides CanManageMemberAsync, the caller must also be allowed to handle the level of every
    /// role the target holds in this organization.
    /// </summary>
    public async Task<APIResult> RemoveOrganizationMember(OrganizationMembershipModel request)
    {
        try
        {
            var (userId, organization, membership) = await RequireActiveMembershipAsync();
            var organizationId = IdOf(organization, "Id");
            var target = await MembershipInOrganizationAsync(
                organizationId,
                request?.MembershipId ?? Guid.Empty
            );
            if (target == null)
            {
                return AuthenticationErrorCodesExtension
                    .Authentication(ErrorCodes.Get())
                    .ORGANIZATION_NOT_FOUND.GetAPIResult();
            }
            if (!await CanManageMemberAsync(userId, membership, target))
            {
                return AuthenticationErrorCodesExtension
                    .Authentication(ErrorCodes.Get())
                    .ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
            }

            // Only the target's role ids within this organization are turned into levels.
            var targetLevels = await LevelsOfRolesAsync(
                organizationId,
                await RoleIdsInOrganizationAsync(IdOf(target, UserRoleName), organizationId)
            );
            if (!await MayHandleRoleLevelsAsync(userId, organizationId, targetLevels))
            {
                return AuthenticationErrorCodesExtension
                    .Authentication(ErrorCodes.Get())
                    .ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
            }

            // The audit event name separates a removal by someone else from leaving voluntarily.
            return await RemoveMembershipAsync(organizationId, target, userId, "ORGANIZATION_MEMBER_REMOVED");
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Removes the caller's own membership without any permission check; only the owner-count
    /// reservation inside RemoveMembershipAsync can refuse it.
    /// </summary>
    public async Task<APIResult> LeaveOrganization()
    {
        try
        {
            var (userId, organization, membership) = await RequireActiveMembershipAsync();
            return await RemoveMembershipAsync(
                IdOf(organization, "Id"),
                membership,
                userId,
                "ORGANIZATION_LEFT"
            );
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Deletes one membership row, then strips the member's roles in the organization and records
    /// the audit event, with the actor as author and the removed user as subject.
    /// </summary>
    private async Task<APIResult> RemoveMembershipAsync(
        Guid organizationId,
        Dictionary<string, object> target,
        Guid actorId,
        string auditEvent
    )
    {
        // Ownership is read from the stored Role text of the membership row.
        var isOwner = OrganizationRoles.Normalize(TextOf(target, "Role"))
            == "Owner";
        if (isOwner)
        {
            // Lowers the owner count by one before deleting. Any refusal is returned, and then
            // nothing is deleted.
            var reserved = await ChangeOwnerCountAsync(organizationId, -1);
            if (!reserved.Success)
            {
                return reserved;
            }
        }

        // Both Id and Organization must match, so a membership id from another organization
        // deletes nothing.
        var deleted = await DeleteWhereAsync(
            "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_MEMBERS",
            Where(
                ("Id", IdOf(target, "Id")),
                ("Organization", organizationId)
            )
        );
        if (!deleted.Success)
        {
            if (isOwner)
            {
                // Gives back the reserved decrement so the owner count stays in step with the rows
                // that remain.
                await ChangeOwnerCountAsync(organizationId, 1);
            }

            return deleted;
        }

        // Roles are removed only after the row is gone, so a failed delete leaves the member's
        // roles untouched.
        await RemoveRolesInOrganizationAsync(IdOf(target, UserRoleName), organizationId);
        await RecordAuthEventAsync(
            auditEvent,
            true,
            actorId,
            IdOf(target, UserRoleName).ToString(),
            _contextAccessor.HttpContext,
            organizationId.ToString(),
            organizationId
        );
        return new APIResult { Success = true, Data = IdOf(target, "Id") };
    }

    /// <summary>Invites a person to the signed-in person's organization by email.</summary>
    /// <inheritdoc cref="IAuthenticationProviderPlugin.InviteToOrganization"/>
    public async Task<APIResult> InviteToOrganization(InviteToOrganizationModel request)
    {
        try
        {
            var (userId, organization, callerMembership) = await RequireActiveMembershipAsync();
            var organizationId = IdOf(organization, "Id");
            // An unrecognized or missing caller role is treated as Member.
            var callerRole = OrganizationRoles.Normalize(TextOf(callerMembership, "Role"))
                ?? "Member";
            // The invited role defaults to Member when it is missing or unrecognized.
            var role = OrganizationRoles.Normalize(request?.Role) ?? "Member";
            var isRootUser = await IsRootUser(userId);

            // Only an owner may invite someone as Owner; root users are exempt.
            if (role == "Owner" && callerRole != "Owner" && !isRootUser)
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get())
                    .ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
            }

            // An organization whose plan refuses another seat cannot invite; root users are exempt.
            if (!isRootUser)
            {
                var planBlock = await PlanRefusesInviteAsync(organizationId);
                if (planBlock != null)
                {
                    return planBlock;
                }
            }

            // Roles the invitee will hold. They must belong to this organization and rank no
            // higher than the inviter may handle, otherwise the invitation is refused outright.
            var invitedRoleIds = (request?.RoleIds ?? new List<Guid>()).Distinct().ToList();
            var organizationRoleIds = (await RolesOfOrganizationAsync(organizationId))
                .Select(r => IdOf(r, "Id"))
                .ToHashSet();
            var unknownRole = invitedRoleIds.Any(id => !organizationRoleIds.Contains(id));
            // The rank check runs only when every id is a role of this organization, because an
            // unknown id already causes refusal.
            var rankTooHigh = !unknownRole && !await MayHandleRoleLevelsAsync(
                userId,
                organizationId,
                await LevelsOfRolesAsync(organizationId, invitedRoleIds)
            );
            if (unknownRole || rankTooHigh)
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get())
                    .ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
            }

            // An Admin invitation is stored as a Member who also holds the organization's admin role.
            if (role == AdminRoleName)
            {
                // The organization's roles are read again here to find the admin role by name,
                // ignoring case.
                var adminRoleId = (await RolesOfOrganizationAsync(organizationId))
                    .Where(r => string.Equals(TextOf(r, "Name"), OrganizationAdminRoleName, StringComparison.OrdinalIgnoreCase))
                    .Select(r => IdOf(r, "Id"))
                    .FirstOrDefault();
                // If the admin role was already among the requested ids, the rank check above has
                // covered it. If the organization has no admin role, the invitation becomes a
                // plain Member with only the requested roles.
                if (adminRoleId != Guid.Empty && !invitedRoleIds.Contains(adminRoleId))
                {
                    if (!await MayHandleRoleLevelsAsync(
                        userId,
                        organizationId,
                        await LevelsOfRolesAsync(organizationId, new List<Guid> { adminRoleId })
                    ))
                    {
                        return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get())
                            .ORGANIZATION_PERMISSION_DENIED.GetAPIResult();
                    }

                    invitedRoleIds.Add(adminRoleId);
                }

                role = "Member";
            }

            var email = NormalizeEmail(request?.Email);
            // Addresses shorter than six characters are refused before the format check runs.
            if (email.Length < 6 || !email.IsValidEmail())
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get())
                    .EMAIL_NOT_VALID.GetAPIResult("Email");
            }

            var inviter = await GetUserFromDatabase(userId);
            // The inviter's own email must be verified before they may invite anyone.
            if (!FlagOf(inviter, "EmailVerified"))
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get())
                    .ORGANIZATION_PERMISSION_DENIED.GetAPIResult(
                        "Verify your email address before inviting people.");
            }

            // Marks a rolling 24-hour window ending now.
            var since = DateTime.UtcNow.AddDays(-1);
            var sentByInviter = await OrganizationRows(
                "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_INVITATIONS",
                Where(("InvitedBy", userId))
            );
            var organizationInvitations = await OrganizationRows(
                "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_INVITATIONS",
                Where(("Organization", organizationId))
            );
            // Refuses when this inviter created InvitesPerUserPerDay or more invitations inside
            // the window, or when the organization already has 200 pending ones. Rows without
            // CreatedOn count as DateTime.MinValue and so fall outside the window.
            if (
                sentByInviter.Count(i => (DateOf(i, "CreatedOn") ?? DateTime.MinValue) > since)
                    >= InvitesPerUserPerDay
                || organizationInvitations.Count(IsPendingInvitation) >= 200
            )
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get())
                    .INVITE_LIMIT_REACHED.GetAPIResult();
            }

            // This reply is also returned when the address already belongs to a member, so the
            // caller gets the same answer either way.
            var sent = new APIResult
            {
                Success = true,
                Message = "Invitation sent",
            };
            // Loads every user record and compares normalized emails to find an existing account.
            var existingUser = (await GetAllUserRecords()).FirstOrDefault(
                u => NormalizeEmail(TextOf(u, "Email")) == email
            );
            if (
                existingUser != null
                && (await MembershipsOfOrganizationAsync(organizationId)).Any(
                    m => IdOf(m, UserRoleName) == IdOf(existingUser, "Id")
                )
            )
            {
                return sent;
            }

            // Revokes earlier pending invitations to the same address. The update also filters on
            // Pending status, so a row whose status changed in the meantime is left alone.
            foreach (
                var previous in organizationInvitations.Where(
                    i =>
                        TextOf(i, "Email") == email
                        && TextOf(i, "Status") == InvitationPending
                )
            )
            {
                await UpdateWhereAsync(
                    "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_INVITATIONS",
                    new Dictionary<string, object?> { { "Status", InvitationRevoked } },
                    Where(("Id", IdOf(previous, "Id")), ("Status", InvitationPending))
                );
            }

            // The raw token goes only into the link, while the row stores just its hash.
            var token = NewInvitationToken();
            var create = await InsertRecordActionResult(
                "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_INVITATIONS",
                new Dictionary<string, object?>
                {
                    { "Organization", organizationId },
                    { "Email", email },
                    { "Role", role },
                    {
                        "RoleIds",
                        string.Join(",", invitedRoleIds)
                    },
                    { "TokenHash", HashInvitationToken(token) },
                    { "InvitedBy", userId },
                    { "ExpiresOn", DateTime.UtcNow.Add(InvitationLifetime) },
                    { "Status", InvitationPending },
                }
            );
            if (!create.Success)
            {
                return create;
            }

            // The link is built on AllowedOrigin of the current request, and the token is
            // URL-escaped.
            var origin = AllowedOrigin(_contextAccessor.HttpContext);
            var link = origin + "/auth/invitation?token=" + Uri.EscapeDataString(token);
            var emailSent = await SendTemplatedEmailAsync(
                email,
                email,
                OrganizationInvitationTemplate,
                new Dictionary<string, string>
                {
                    { "${OrganizationName}", TextOf(organization, "Name") },
                    { "${InviterName}", DisplayNameOf(inviter) },
                    { "${InviterEmail}", TextOf(inviter, "Email") },
                    { "${Url}", link },
                },
                true
            );
            // The audit event is recorded whether or not the email was delivered.
            await RecordAuthEventAsync(
                "ORGANIZATION_INVITATION_SENT",
                true,
                userId,
                email,
                _contextAccessor.HttpContext,
                organizationId.ToString(),
                organizationId
            );
            // The invitation row already exists, so the call still succeeds and returns the link
            // so it can be passed on by hand.
            if (!emailSent)
            {
                return new APIResult
                {
                    Success = true,
                    Message = "Invitation created, but the email could not be sent",
                    Data = new
                    {
                        EmailSent = false,
                        InvitationLink = link,
                    },
                };
            }

            return sent;
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>Lists the invitations the organization is currently waiting on.</summary>
    /// <inheritdoc cref="IAuthenticationProviderPlugin.GetOrganizationInvitations"/>
    public async Task<APIResult> GetOrganizationInvitations()
    {
        try
        {
            // Uses a one-entry organization lookup, because every row shown here belongs to the
            // caller's organization.
            var (_, organization, _) = await RequireActiveMembershipAsync();
            var organizations = new Dictionary<Guid, Dictionary<string, object>>
            {
                { IdOf(organization, "Id"), organization },
            };
            var invitations = new List<OrganizationInvitationSummary>();
            var rows = await OrganizationRows(
                "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_INVITATIONS",
                Where(("Organization", IdOf(organization, "Id")))
            );
            // Only pending invitations are summarized, and the result is sorted by email.
            foreach (var row in rows.Where(IsPendingInvitation))
            {
                invitations.Add(await ToInvitationSummaryAsync(row, organizations));
            }

            return new APIResult
            {
                Success = true,
                Data = invitations.OrderBy(i => i.Email).ToList(),
            };
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>Lists the invitations waiting for the signed-in person to answer.</summary>
    /// <inheritdoc cref="IAuthenticationProviderPlugin.GetMyOrganizationInvitations"/>
    public async Task<APIResult> GetMyOrganizationInvitations()
    {
        try
        {
            var userId = CurrentUserId();
            // Guid.Empty means there is no session user, which is answered with SESSION_NOT_FOUND.
            if (userId == Guid.Empty)
            {
                return AuthenticationErrorCodesExtension.Authentication(ErrorCodes.Get())
                    .SESSION_NOT_FOUND.GetAPIResult();
            }

            var email = TextOf(await GetUserFromDatabase(userId), "Email");
            var memberOf = (await MembershipsOfUserAsync(userId)).Select(m => IdOf(m, "Organization")).ToHashSet();
            // Loads all organizations as a lookup, because the invitations can come from any of
            // them.
            var organizations = await OrganizationsByIdAsync();
            var invitations = new List<OrganizationInvitationSummary>();
            foreach (var invitation in await PendingInvitationsForEmailAsync(email))
            {
                // Leaves out invitations from organizations the user already belongs to. The
                // remaining invitations are returned in the order they were found, unsorted.
                if (!memberOf.Contains(IdOf(invitation, "Organization")))
                {
                    invitations.Add(await ToInvitationSummaryAsync(invitation, organizations));
                }
            }

            return new APIResult
            {
                Success = true,
                Data = invitations,
            };
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }
}
