/*
 * Builds the organization side of sign-in: unique URL slugs and personal organization names,
 * emailed invitation tokens that are stored only as SHA-256 hashes, and acceptance of those
 * invitations. At signup, SignupInvitationAsync checks the token against the signup email first,
 * and AssignSignupOrganizationAsync then accepts it and places the user.
 * RemoveUserFromAllOrganizationsAsync undoes memberships on deletion and picks a successor owner.
 * Acceptance is a conditional update on Status, so only one caller can move a row from pending to
 * accepted.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using Microsoft.Extensions.Logging;

namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
    {
        // Returns a Slug unique among the known organizations: the bare `name` when free,
        // otherwise `name` with a short random suffix.
        private static string UniqueOrganizationSlug(string name, IEnumerable<Dictionary<string, object>> organizations)
        {
            // Lower-case, non-alphanumeric runs → '-', trimmed.
            string baseSlug = Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
            // A name with no ASCII letters or digits, such as "!!!", slugs to an empty string and
            // takes the fixed fallback.
            if (baseSlug.Length == 0)
            {
                baseSlug = "organization";
            }
            if (baseSlug.Length > 48)
            {
                // Cutting at 48 can leave a trailing hyphen, so it is trimmed again. A suffixed
                // slug is then at most 48 + 1 + 6 = 55 characters.
                baseSlug = baseSlug.Substring(0, 48).Trim('-');
            }
            // Comparison ignores case, matching the lower-cased slug. For example, "Acme Corp!"
            // becomes "acme-corp"; if "ACME-CORP" exists, it is treated as taken.
            var taken = organizations.Select(o => TextOf(o, "Slug")).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var slug = baseSlug;
            // Retries with a fresh suffix until one is free, so the result never matches a known
            // slug. The bare base is only returned when it was free on the first check.
            while (taken.Contains(slug))
            {
                // The suffix is the first six hex digits of a new GUID, for example
                // "acme-corp-3f9a1c".
                slug = baseSlug + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            }
            return slug;
        }

        // Display name of a user's personal organization, derived from the user's own name
        // (falling back to "My organization" when they have no name).
        private static string PersonalOrganizationName(string displayName)
        {
            // Each run of control or format characters (\p{C}) becomes a single space, and the
            // ends are trimmed. A null name is treated as empty.
            var name = Regex.Replace(displayName ?? "", @"\p{C}+", " ").Trim();
            if (name.Length == 0)
            {
                // A blank name becomes "My" before the suffix is added.
                name = "My";
            }
            if (name.Length > 60)
            {
                // Trimming after the cut removes a space left at the cut point. The result is at
                // most 60 characters plus the "'s organization" suffix; for example, "Ann Lee"
                // gives "Ann Lee's organization".
                name = name.Substring(0, 60).Trim();
            }
            return name + "'s organization";
        }

        // Validates an organization display name: trimmed, non-blank, length-capped, no control
        // characters. The name is stored as entered (no case/format folding) so the org owner's
        // settings/invites show exactly what they typed; uniqueness is NOT enforced here (two
        // organizations may share a name — `Slug`, derived separately, is the unique URL handle).
        private Task<string> ValidOrganizationNameAsync(string name, Guid userId)
        {
            var trimmed = (name ?? "").Trim();
            if (trimmed.Length == 0 || trimmed.Length > MaxOrganizationNameLength
                || Regex.IsMatch(trimmed, @"\p{C}"))
            {
                // A null result means "rejected". Callers must check for null rather than for an
                // exception.
                return Task.FromResult<string>(null);
            }
            return Task.FromResult(trimmed);
        }

        // Removes a user from every organization they belong to: the memberships go, and
        // the organization always keeps an owner. An organization left with no Owner hands
        // the role to a remaining member (an existing Organization Admin if there is one,
        // otherwise the longest tenured member), which also makes them an Organization Admin.
        // An organization left with no members at all is dissolved, except the default one.
        private async Task RemoveUserFromAllOrganizationsAsync(Guid userId)
        {
            // Invitations the user issued go.
            await DeleteWhereAsync("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_INVITATIONS", Where(("InvitedBy", userId)));
            // Both the InvitedBy and CreatedBy columns are cleared, so no invitation attributed to
            // the user in either way survives.
            await DeleteWhereAsync("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_INVITATIONS", Where(("CreatedBy", userId)));

            // Reads the memberships once up front; each one is then processed in turn.
            var memberships = await MembershipsOfUserAsync(userId);
            foreach (var membership in memberships)
            {
                var organizationId = IdOf(membership, "Organization");
                // The membership is deleted before the remaining members are counted, so the
                // departing user is never counted as an owner or chosen as successor.
                await DeleteWhereAsync("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_MEMBERS", Where(("Id", IdOf(membership, "Id"))));

                memberships = await MembershipsOfOrganizationAsync(organizationId);
                var remaining = memberships;
                if (remaining.Count == 0)
                {
                    // The organization's invitations are deleted before the organization itself,
                    // so none is left pointing at a removed row.
                    await DeleteWhereAsync("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_INVITATIONS", Where(("Organization", organizationId)));
                    // The IsDefault = false condition makes this a no-op for the default
                    // organization, which survives with zero members.
                    await DeleteWhereAsync("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS", Where(("Id", organizationId), ("IsDefault", false)));
                    continue;
                }

                // Roles are normalized before comparison, so any stored form that
                // OrganizationRoles.Normalize maps to "Owner" counts.
                var ownerCount = remaining.Count(m => OrganizationRoles.Normalize(TextOf(m, "Role")) == "Owner");
                if (ownerCount == 0)
                {
                    // Looks up this organization's role named OrganizationAdminRoleName, ignoring
                    // case. If there is none, FirstOrDefault gives the default id.
                    var orgAdminRoleId = (await RolesOfOrganizationAsync(organizationId))
                        .Where(r => string.Equals(TextOf(r, "Name"), OrganizationAdminRoleName, StringComparison.OrdinalIgnoreCase))
                        .Select(r => IdOf(r, "Id")).FirstOrDefault();
                    var adminRoles = await OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES", Where(("Role", orgAdminRoleId)));
                    // The set holds the user ids of everyone holding that admin role, so the
                    // membership rows can be ranked by it below.
                    var organizationAdmins = adminRoles.Select(ur => IdOf(ur, UserRoleName)).ToHashSet();
                    // Preferring an Organization Admin to a plain member as the next Owner; among
                    // those, the longest tenured.
                    var successor = remaining
                        .OrderBy(m => organizationAdmins.Contains(IdOf(m, UserRoleName)) ? 0 : 1)
                        .ThenBy(m => DateOf(m, "JoinedOn") ?? DateTime.MaxValue)
                        .First();
                    // Promotes the successor's membership row to Owner, then grants them the
                    // Organization Admin role in the same organization.
                    await UpdateWhereAsync("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_MEMBERS", new Dictionary<string, object> { { "Role", "Owner" } }, Where(("Id", IdOf(successor, "Id"))));
                    await GiveRoleNamesInOrganizationAsync(IdOf(successor, UserRoleName), organizationId, new[] { OrganizationAdminRoleName });
                    // The successor is the only owner, since none were left.
                    ownerCount = 1;
                }
                // Written on every pass, so the stored OwnerCount always matches the owners
                // counted after this removal, or 1 after a promotion.
                await UpdateWhereAsync("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS", new Dictionary<string, object> { { "OwnerCount", ownerCount } }, Where(("Id", organizationId)));
            }
        }

        // The pending (valid) invitation a token points at, or null.
        private async Task<Dictionary<string, object>> PendingInvitationByTokenAsync(string token)
        {
            // Blank tokens are rejected before any lookup.
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }
            // The token is trimmed and then hashed the same way as at creation, so the lookup
            // matches the stored TokenHash, never the raw token.
            var invitation = (await OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_INVITATIONS",
                Where(("TokenHash", HashInvitationToken(token.Trim()))))).FirstOrDefault();
            return IsPendingInvitation(invitation) ? invitation : null;
        }

        /// <summary>
        /// A missing ExpiresOn counts as DateTime.MinValue and so as expired. Expiry is compared
        /// with UtcNow, so stored times must be UTC.
        /// </summary>
        private static bool IsPendingInvitation(Dictionary<string, object> invitation) =>
            invitation != null
            && TextOf(invitation, "Status") == InvitationPending
            && (DateOf(invitation, "ExpiresOn") ?? DateTime.MinValue) > DateTime.UtcNow;

        // The invitation a signup is carrying, if any and if it holds up: it must be pending,
        // unexpired, and addressed to exactly the email being signed up with. The token alone
        // is a bearer secret — the email check stops it being spent on an organization the
        // invited address was never meant for.
        // Fails with the matching error code (NOT_VALID / EMAIL_MISMATCH); only the token is optional.
        private async Task<(Dictionary<string, object> invitation, APIResult error)> SignupInvitationAsync(SignupModel user)
        {
            if (string.IsNullOrWhiteSpace(user?.InvitationToken))
            {
                // No token is not an error: both parts of the tuple are null, and the signup
                // proceeds without an invitation.
                return (null, null);
            }
            var invitation = await PendingInvitationByTokenAsync(user.InvitationToken);
            if (invitation == null)
            {
                return (null, ErrorCodes.Get().Authentication().INVITATION_NOT_VALID.GetAPIResult(""));
            }
            if (!string.Equals(TextOf(invitation, "Email"), user.Email?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return (null, ErrorCodes.Get().Authentication().INVITATION_EMAIL_MISMATCH.GetAPIResult(""));
            }
            return (invitation, null);
        }

        // Puts a new user in an organization after signup: the invitation they signed up with
        // is accepted (and, for external sign-ins, every other pending invitation to their
        // email). A standalone environment then gives the user a personal organization;
        // otherwise a user who joined none goes into the default organization, or a personal
        // one when there is no default. Non-fatal: a failure here must not unsign-up the user.
        private async Task AssignSignupOrganizationAsync(Guid userId, SignupModel user, Dictionary<string, object> invitation)
        {
            try
            {
                // && skips acceptance when there is no invitation. A failed acceptance only leaves
                // joined false and does not stop the signup.
                var joined = invitation != null && (await AcceptInvitationRowAsync(invitation, userId)).Success;
                if (user.IsExternalAuth && !string.IsNullOrWhiteSpace(user.Email))
                {
                    // The invitation accepted just above is no longer pending, so it does not
                    // appear in this list again.
                    foreach (var otherInvitation in await PendingInvitationsForEmailAsync(user.Email))
                    {
                        // |= is not short-circuiting, so every pending invitation is attempted
                        // even after one succeeds.
                        joined |= (await AcceptInvitationRowAsync(otherInvitation, userId)).Success;
                    }
                }
                // Standalone means IsStandalone and not IsManaged. In that mode a user who just
                // joined an invited organization still gets a personal organization.
                var standalone = _componentContext.Environment.IsStandalone && !_componentContext.Environment.IsManaged;
                if (joined && !standalone)
                {
                    return;
                }
                if (standalone)
                {
                    // Falls back to the username when the full name is blank.
                    var displayName = string.IsNullOrWhiteSpace(user.Fullname) ? user.Username : user.Fullname;
                    var created = await CreateOrganizationForUserAsync(userId, PersonalOrganizationName(displayName));
                    if (!created.Success)
                    {
                        _logger.LogError("Signup: could not create an organization for user {UserId}: {Error}", userId, created.ErrorCode);
                    }
                    return;
                }
                var defaultOrganization = await DefaultOrganizationAsync();
                if (defaultOrganization == null)
                {
                    // Managed mode with no default organization: create a personal one for the
                    // user rather than leaving them without one.
                    _logger.LogWarning("Signup: no default organization; creating a personal organization for user {UserId} instead.", userId);
                    var displayName = string.IsNullOrWhiteSpace(user.Fullname) ? user.Username : user.Fullname;
                    var created = await CreateOrganizationForUserAsync(userId, PersonalOrganizationName(displayName));
                    if (!created.Success)
                    {
                        _logger.LogError("Signup: could not create a fallback organization for user {UserId}: {Error}", userId, created.ErrorCode);
                    }
                    return;
                }
                // Plain members join the default organization with role "Member" and null for the
                // role ids passed to InsertMembershipAsync.
                var membership = await InsertMembershipAsync(IdOf(defaultOrganization, "Id"), userId, "Member", null);
                if (!membership.Success)
                {
                    _logger.LogError("Signup: could not add user {UserId} to the default organization: {Error}", userId, membership.ErrorCode);
                }
            }
            catch (Exception ex)
            {
                // Every exception is logged and swallowed, so the caller's signup result never
                // reflects a failure here.
                _logger.LogError(ex, "Signup: organization assignment failed for user {UserId}", userId);
            }
        }

        // The raw token — returned once (to the inviter, for their link) and only ever
        // stored as a hash, like a password.
        private static string NewInvitationToken() =>
            Microsoft.AspNetCore.WebUtilities.WebEncoders.Base64UrlEncode(RandomNumberGenerator.GetBytes(JwtSecretKeyByteLength));

        /// <summary>
        /// Produces 64 lowercase hex characters from the SHA-256 of the UTF-8 token. This is the
        /// only form stored and queried.
        /// </summary>
        private static string HashInvitationToken(string token)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();
        }

        private static string NormalizeEmail(string email) => (email ?? "").Trim().ToLowerInvariant();

        private static string MaskEmail(string email)
        {
            var at = email.IndexOf('@');
            if (at <= 0) return "••";
            return email[0] + "••" + email.Substring(at);
        }

        // Every pending invitation addressed to an email, across organizations.
        private async Task<List<Dictionary<string, object>>> PendingInvitationsForEmailAsync(string email)
        {
            // The query uses the normalized email. Expiry and status are then filtered in memory
            // by IsPendingInvitation.
            var rows = await OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_INVITATIONS",
                Where(("Email", NormalizeEmail(email))));
            return rows.Where(IsPendingInvitation).ToList();
        }

        // Joins the organization a pending, unexpired invitation row points to, on
        // behalf of a user: the invitation is consumed (status, who, when) and the
        // membership + roles are created.
        private async Task<APIResult> AcceptInvitationRowAsync(Dictionary<string, object> invitation, Guid userId)
        {
            var invitationId = IdOf(invitation, "Id");
            var organizationId = IdOf(invitation, "Organization");
            // The Status = pending condition makes this a compare-and-set. Of two concurrent
            // accepts of one invitation, only one can move the row.
            var consumed = await UpdateWhereAsync("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_INVITATIONS",
                new Dictionary<string, object>
                {
                    { "Status", InvitationAccepted },
                    { "AcceptedBy", userId },
                    { "AcceptedOn", DateTime.UtcNow },
                },
                Where(("Id", invitationId), ("Status", InvitationPending)));
            if (!consumed.Success)
            {
                // The invitation is no longer pending — already taken by another consumer or
                // otherwise changed. "No such pending invitation" is the useful answer.
                return MatchedNothing(consumed) ? ErrorCodes.Get().Authentication().INVITATION_NOT_VALID.GetAPIResult("") : consumed;
            }

            // An existing member still consumes the invitation but gets no second membership. The
            // result is the same success as a new join.
            var alreadyMember = (await MembershipsOfUserAsync(userId)).Any(m => IdOf(m, "Organization") == organizationId);
            if (alreadyMember)
            {
                return new APIResult { Success = true, Data = organizationId };
            }

            // When Normalize yields null the role defaults to "Member". The invitation's role ids
            // are passed along with it.
            var role = OrganizationRoles.Normalize(TextOf(invitation, "Role")) ?? "Member";
            var membership = await InsertMembershipAsync(organizationId, userId, role, RoleIdsOf(invitation));
            if (!membership.Success)
            {
                // Undo the consumption so the invite stays answerable.
                await UpdateWhereAsync("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_INVITATIONS",
                    new Dictionary<string, object> { { "Status", InvitationPending } },
                    Where(("Id", invitationId), ("Status", InvitationAccepted)));
                return membership;
            }
            if (role == "Owner")
            {
                // The stored OwnerCount is raised by one only for an Owner invite, matching the
                // count RemoveUserFromAllOrganizationsAsync maintains.
                await ChangeOwnerCountAsync(organizationId, 1);
            }
            await RecordAuthEventAsync("ORGANIZATION_INVITATION_ACCEPTED", true, userId, TextOf(invitation, "Email"), _contextAccessor.HttpContext, organizationId.ToString(), organizationId);
            return new APIResult { Success = true, Data = organizationId };
        }

        // The pending, valid invitation a response or cancel call points at, resolved by id
        // when given, else by token; either way it must be addressed to the signed-in user's email.
        private async Task<(Guid userId, Dictionary<string, object> invitation, APIResult error)> InvitationForCurrentUserAsync(RespondToOrganizationInvitationModel request)
        {
            var userId = CurrentUserId();
            // An empty id from CurrentUserId means there is no session, and the call stops before
            // any database read.
            if (userId == Guid.Empty)
            {
                return (userId, null, ErrorCodes.Get().Authentication().SESSION_NOT_FOUND.GetAPIResult(""));
            }
            var user = await GetUserFromDatabase(userId);
            var email = NormalizeEmail(TextOf(user, "Email"));
            Dictionary<string, object> invitation = null;
            if (request?.InvitationId is { } invitationId && invitationId != Guid.Empty)
            {
                invitation = (await OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_INVITATIONS", Where(("Id", invitationId)))).FirstOrDefault();
            }
            else
            {
                invitation = await PendingInvitationByTokenAsync(request?.Token);
            }
            // The token path already filtered for pending. Rechecking here covers the id path,
            // where the row may be accepted, expired or missing.
            if (!IsPendingInvitation(invitation))
            {
                return (userId, null, ErrorCodes.Get().Authentication().INVITATION_NOT_VALID.GetAPIResult(""));
            }
            if (NormalizeEmail(TextOf(invitation, "Email")) != email)
            {
                // Lookups by id report a wrong-email invitation as INVITATION_NOT_VALID, the same
                // as a missing one. Only token lookups get INVITATION_EMAIL_MISMATCH.
                return (userId, null, request?.InvitationId is Guid requestedId && requestedId != Guid.Empty
                    ? ErrorCodes.Get().Authentication().INVITATION_NOT_VALID.GetAPIResult("")
                    : ErrorCodes.Get().Authentication().INVITATION_EMAIL_MISMATCH.GetAPIResult(""));
            }
            return (userId, invitation, null);
        }

        /// <summary>
        /// The organization name comes from the prefetched map from OrganizationsByIdAsync, so
        /// building several summaries needs no per-invitation organization query.
        /// </summary>
        private async Task<OrganizationInvitationSummary> ToInvitationSummaryAsync(Dictionary<string, object> invitation, Dictionary<Guid, Dictionary<string, object>> organizations)
        {
            var inviter = await GetUserFromDatabase(IdOf(invitation, "InvitedBy"));
            return new OrganizationInvitationSummary
            {
                Id = IdOf(invitation, "Id"),
                OrganizationId = IdOf(invitation, "Organization"),
                OrganizationName = TextOf(organizations.GetValueOrDefault(IdOf(invitation, "Organization")), "Name"),
                Email = TextOf(invitation, "Email"),
                Role = TextOf(invitation, "Role"),
                RoleIds = RoleIdsOf(invitation),
                InvitedByName = DisplayNameOf(inviter),
                ExpiresOn = DateOf(invitation, "ExpiresOn") ?? DateTime.UtcNow,
            };
        }

        // The name shown wherever one person refers to another (invitation inboxes,
        // member listings): the display name, or the username when there is none.
        private static string DisplayNameOf(Dictionary<string, object> user) =>
            TextOf(user, "Fullname") is { Length: > 0 } fullname ? fullname : TextOf(user, "Username");

        // Organizations are tiny; one fetch maps every organization row by its id.
        private async Task<Dictionary<Guid, Dictionary<string, object>>> OrganizationsByIdAsync()
        {
            // GroupBy keeps the first row for each id, so duplicate ids cannot make ToDictionary
            // throw.
            return (await OrganizationRows("OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS", null))
                .GroupBy(o => IdOf(o, "Id"))
                .ToDictionary(g => g.Key, g => g.First());
        }
    }
}
