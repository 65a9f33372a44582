/*
 * Members, invitations and key rotation of the password service. An owner invites a user whose
 * account is set up with the vault key sealed to that user's public key; the invitation is PENDING
 * until accepted or declined. Removing a member goes with a rotation: the owner's client picks a new
 * vault key (KeyVersion + 1), reseals it for the remaining members and rewraps every item key, in
 * batches; the vault stays RotationPending until a final batch finds nothing left on the old key.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Captain.Password.Constants;
using TalteRex.App.Captain.Password.Enums;
using TalteRex.App.Captain.Password.Models.Vault;
using TalteRex.App.Captain.Password.Services;
using static TalteRex.App.Captain.Password.Services.CaptainPasswordStore;
using static TalteRex.App.Captain.Password.Services.CaptainPasswordValidation;
using C = TalteRex.App.Captain.Password.Constants.CaptainPasswordColumns;
using D = TalteRex.App.Captain.Password.Constants.CaptainPasswordDetail;
using L = TalteRex.App.Captain.Password.Constants.CaptainPasswordLimits;
using Tables = TalteRex.App.Captain.Password.Constants.CaptainPasswordAppCollections;

namespace TalteRex.App.Captain.Password;

public partial class CaptainPasswordApp
{
    /// <summary>The vault's members and invitations, with what the directory shows of each user.</summary>
    public Task<APIResult> ListMembers(object obj) => Handle<VaultReferenceRequestModel>(obj, async request =>
    {
        // The caller's id is resolved before anything else, and every later check in this handler
        // is made against it.
        var userId = await CurrentUserId();
        // Listing needs only the Viewer rank; the query below filters on VaultId alone, so PENDING
        // invitation rows are listed together with active memberships.
        await RequireAccess(request.VaultId, userId, CaptainPasswordRole.Viewer);
        var rows = await _store.Find(Tables.VaultMembers, [Where(C.VaultId, request.VaultId)]);
        // The directory is asked once for all listed users; a row without a UserId is looked up as
        // Guid.Empty, and ToMember leaves the profile fields empty for any user the directory does
        // not return.
        var people = await _directory.GetPeople(rows.Select(row => row.GetGuid(C.UserId) ?? Guid.Empty).ToList());
        return Done.OBROVIK_APP_CAPTAIN_PASSWORD_MEMBERS_LOADED.GetAPIResult(rows.Select(row => ToMember(row, people)).ToList());
    });

    /// <summary>
    /// An owner invites a user into a shared vault with a role and the current vault key sealed to the
    /// user's public key. The user's account must be set up; the invitation is PENDING.
    /// </summary>
    public Task<APIResult> InviteMember(object obj) => Handle<InviteMemberRequestModel>(obj, async request =>
    {
        // All request fields are validated before the store is touched, so a malformed request
        // fails without reading the vault.
        var userId = await CurrentUserId();
        var role = RequireRole(request.Role);
        var sealedVaultKey = RequireSealedKey(request.SealedVaultKey, D.SealedVaultKey);
        var keyVersion = RequireKeyVersion(request.KeyVersion);
        var invitee = RequireReference(request.UserId);
        // Only an owner may invite; the vault record is kept to check its kind and its current key
        // version.
        var (vault, _) = await RequireAccess(request.VaultId, userId, CaptainPasswordRole.Owner);
        if (vault.GetBool(C.IsPersonal)) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_PERSONAL_VAULT);
        // The sealed key must be for the vault's current key version: with the vault at KeyVersion
        // 3, a request stating 2 fails KEY_VERSION_STALE, so an invitation cannot hand out a key
        // from before a rotation.
        if (keyVersion != vault.GetInt(C.KeyVersion)) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_KEY_VERSION_STALE, D.KeyVersion);
        // The invitee needs an account row here; without one the request fails MEMBER_NOT_SET_UP
        // before any limit is counted.
        if (await FindAccount(invitee) is null) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_MEMBER_NOT_SET_UP, D.UserId);
        // Any existing row for the user, whether PENDING or ACTIVE, blocks a second invitation.
        if (await FindMember(request.VaultId, invitee) is not null) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_ALREADY_A_MEMBER, D.UserId);
        // Both counts read membership rows without a status filter, so outstanding invitations use
        // up the vault's member slots and the invitee's vault slots alike.
        RequireHeadroom((int)await _store.Count(Tables.VaultMembers, [Where(C.VaultId, request.VaultId)]), L.MaxMembersPerVault, D.MembersPerVault);
        RequireHeadroom((int)await _store.Count(Tables.VaultMembers, [Where(C.UserId, invitee)]), L.MaxVaultsPerUser, D.VaultsPerUser);
        Require(await _store.Insert(Tables.VaultMembers, new()
        {
            [C.VaultId] = request.VaultId, [C.UserId] = invitee, [C.Role] = role, [C.Status] = CaptainPasswordMemberStatus.Pending,
            [C.SealedVaultKey] = sealedVaultKey, [C.KeyVersion] = keyVersion, [C.InvitedBy] = userId,
        }, userId));
        // The row is read back so the response carries the directory fields and the stored status.
        return Done.OBROVIK_APP_CAPTAIN_PASSWORD_MEMBER_INVITED.GetAPIResult(await ReadMember(request.VaultId, invitee));
    });

    /// <summary>The caller's pending invitation becomes an active membership.</summary>
    public Task<APIResult> AcceptInvite(object obj) => Handle<VaultReferenceRequestModel>(obj, async request =>
    {
        var userId = await CurrentUserId();
        // FindInvitation fails NOT_FOUND unless the caller holds a PENDING row in a vault that is
        // not being deleted.
        var invitation = await FindInvitation(request.VaultId, userId);
        // The update is conditioned on the status still being PENDING as well as on the id, so two
        // racing accepts, or an accept racing a decline, change the row at most once.
        var accepted = await _store.UpdateByConditions(Tables.VaultMembers, new() { [C.Status] = CaptainPasswordMemberStatus.Active },
            [Where(C.Id, invitation.Id), Where(C.Status, CaptainPasswordMemberStatus.Pending)]);
        Require(accepted);
        // Applied is false when the row was accepted, declined or removed between the lookup and
        // the update; that case is reported as NOT_FOUND.
        if (!accepted.Applied) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_NOT_FOUND, D.VaultId);
        // With the membership now ACTIVE, the access check passes and returns the vault and
        // member, whose sealed vault key goes back in the response.
        var (vault, member) = await RequireAccess(request.VaultId, userId, CaptainPasswordRole.Viewer);
        return Done.OBROVIK_APP_CAPTAIN_PASSWORD_INVITE_ACCEPTED.GetAPIResult(await ToVault(vault, member));
    });

    /// <summary>The caller's pending invitation is deleted.</summary>
    public Task<APIResult> DeclineInvite(object obj) => Handle<VaultReferenceRequestModel>(obj, async request =>
    {
        var userId = await CurrentUserId();
        var invitation = await FindInvitation(request.VaultId, userId);
        // A false result from the delete is turned into a store fault rather than a NOT_FOUND.
        if (!await _store.DeleteByIds(Tables.VaultMembers, [invitation.Id])) throw StoreFault(null);
        return Done.OBROVIK_APP_CAPTAIN_PASSWORD_INVITE_DECLINED.GetAPIResult();
    });

    /// <summary>An owner changes a member's role; the last active owner keeps OWNER.</summary>
    public Task<APIResult> UpdateMemberRole(object obj) => Handle<UpdateMemberRoleRequestModel>(obj, async request =>
    {
        var userId = await CurrentUserId();
        var role = RequireRole(request.Role);
        var (vault, _) = await RequireAccess(request.VaultId, userId, CaptainPasswordRole.Owner);
        if (vault.GetBool(C.IsPersonal)) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_PERSONAL_VAULT);
        // The target may be an ACTIVE member or a PENDING invitee; a user with no row at all fails
        // NOT_FOUND.
        var target = await FindMember(request.VaultId, RequireReference(request.UserId)) ?? throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_NOT_FOUND, D.UserId);
        // The guard applies only when the target is an active owner, the new role is not OWNER and
        // at most one active owner is counted; granting OWNER or demoting one of two owners
        // passes.
        if (IsActiveOwner(target) && role != CaptainPasswordRoles.Owner && await CountActiveOwners(request.VaultId) <= 1)
            throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_LAST_OWNER, D.Role);
        Require(await _store.UpdateByConditions(Tables.VaultMembers, new() { [C.Role] = role }, [Where(C.Id, target.Id)]));
        // request.UserId was already validated through RequireReference on the line that found the
        // target.
        return Done.OBROVIK_APP_CAPTAIN_PASSWORD_MEMBER_ROLE_UPDATED.GetAPIResult(await ReadMember(request.VaultId, request.UserId));
    });

    /// <summary>The caller leaves a shared vault; the last active owner is refused with USE_LEAVE_VAULT.</summary>
    public Task<APIResult> LeaveVault(object obj) => Handle<VaultReferenceRequestModel>(obj, async request =>
    {
        var userId = await CurrentUserId();
        // The Viewer rank is enough to leave, so any member who passes the access check can use
        // this.
        var (vault, member) = await RequireAccess(request.VaultId, userId, CaptainPasswordRole.Viewer);
        if (vault.GetBool(C.IsPersonal)) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_PERSONAL_VAULT);
        // The same last-owner rule as for role changes, with D.UseLeaveVault as the detail of the
        // refusal.
        if (IsActiveOwner(member) && await CountActiveOwners(request.VaultId) <= 1)
            throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_LAST_OWNER, D.UseLeaveVault);
        if (!await _store.DeleteByIds(Tables.VaultMembers, [member.Id])) throw StoreFault(null);
        return Done.OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_LEFT.GetAPIResult();
    });

    /// <summary>
    /// One batch of a key rotation, optionally removing a member (UserId). The first batch moves the
    /// vault to NewKeyVersion (KeyVersion + 1) and marks it RotationPending; later batches repeat
    /// NewKeyVersion. Each batch stores the members' resealed vault keys, the rewrapped item keys (each
    /// item checked against its ExpectedRevision) and, when sent, the re-encrypted Meta. A final batch
    /// that leaves no member or live item on an older key clears RotationPending (VAULT_KEY_ROTATED).
    /// </summary>
    public Task<APIResult> RemoveMemberAndRotate(object obj) => Handle<RemoveMemberAndRotateRequestModel>(obj, async request =>
    {
        var userId = await CurrentUserId();
        // NewKeyVersion is checked here only for form; whether it starts or continues a rotation
        // is decided under the lease.
        var newKeyVersion = RequireKeyVersion(request.NewKeyVersion);
        // Meta is optional: null leaves the vault meta and its MetaRevision as they are.
        var meta = AllowSymmetricBlob(request.Meta, D.Meta, L.DataMaxBytes);
        var resealed = request.Members ?? [];
        // A batch can reseal at most MaxMembersPerVault members, which is enough for every member
        // of the vault.
        if (resealed.Count > L.MaxMembersPerVault) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_LIMIT_REACHED, D.BatchTooLarge);
        // Each resealed entry is validated into a (UserId, SealedVaultKey) pair before any store
        // access.
        var members = resealed.Select(m => (UserId: RequireReference(m.UserId), SealedVaultKey: RequireSealedKey(m.SealedVaultKey, D.SealedVaultKey))).ToList();
        RequireDistinct(members.Select(m => m.UserId).ToList());
        var rewrapped = request.Items ?? [];
        if (rewrapped.Count > L.MaxItemsPerRotation) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_LIMIT_REACHED, D.BatchTooLarge);
        // Every item entry becomes a Rekey write carrying newKeyVersion, so it passes the
        // key-version check in PlanItems, which is run against newKeyVersion below.
        var writes = rewrapped.Select(item => new ItemWrite(RequireClientId(item.Id, D.Id), ItemWriteKind.Rekey,
            RequireExpectedRevision(item.ExpectedRevision, nameof(item.ExpectedRevision)),
            RequireSymmetricBlob(item.ItemKey, D.ItemKey, L.BlobMaxBytes), KeyVersion: newKeyVersion)).ToList();
        RequireDistinct(writes.Select(write => write.Id).ToList());
        // A UserId that is null or Guid.Empty means this batch removes nobody.
        var removed = request.UserId is Guid target && target != Guid.Empty ? target : (Guid?)null;
        // The caller cannot remove their own membership through this handler.
        if (removed == userId) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_FORBIDDEN_ROLE, D.UserId);

        var (vault, _) = await RequireAccess(request.VaultId, userId, CaptainPasswordRole.Owner);
        // A personal vault may rotate its key but cannot have a member removed.
        if (vault.GetBool(C.IsPersonal) && removed is not null) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_PERSONAL_VAULT);
        // The lease is held until the handler returns; from here on the vault is read from
        // lease.Vault, not from the record RequireAccess returned.
        await using var lease = await VaultLease.Acquire(_store, request.VaultId);
        var keyVersion = lease.Vault.GetInt(C.KeyVersion);
        // With the vault at KeyVersion 4: NewKeyVersion 5 starts a rotation; 4 continues one only
        // while RotationPending is set; any other value, such as 6 or 3, fails KEY_VERSION_STALE.
        var starting = newKeyVersion == keyVersion + 1;
        if (!starting && !(lease.Vault.GetBool(C.RotationPending) && newKeyVersion == keyVersion))
            throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_KEY_VERSION_STALE, D.KeyVersion);
        // The ceiling is checked only when the version goes up, against the version being left.
        if (starting) RequireHeadroom(keyVersion, L.KeyVersionCeiling, D.KeyVersionCeiling);
        var revision = lease.Vault.GetInt(C.Revision);
        // ExpectedRevision is optional; a mismatch returns a conflict carrying the vault revision
        // instead of throwing, and nothing has been written yet.
        if (request.ExpectedRevision is int expected && expected != revision)
            return Conflict(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_REVISION_CONFLICT, new ConflictResponseModel { VaultId = request.VaultId, Revision = revision, VaultRevision = revision });

        // Membership rows, PENDING ones included, are keyed by user id for the existence checks
        // and for finding row ids to update.
        var rows = (await _store.Find(Tables.VaultMembers, [Where(C.VaultId, request.VaultId)])).ToDictionary(row => row.GetGuid(C.UserId) ?? Guid.Empty);
        // A named member must have a row in this vault, else NOT_FOUND.
        var removedRow = removed is Guid gone ? rows.GetValueOrDefault(gone) ?? throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_NOT_FOUND, D.UserId) : null;
        // Every resealed user must have a row and must not be the user being removed.
        if (members.Any(m => !rows.ContainsKey(m.UserId) || m.UserId == removed)) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_NOT_FOUND, D.UserId);

        // Item writes are planned before any write so that refused ones are known; their outcomes
        // go back to the client in the response.
        var plan = await PlanItems(request.VaultId, newKeyVersion, writes);
        // Every batch, a final one too, sets the new key version and RotationPending; the flag is
        // only cleared further down, once nothing is left on an older key.
        var vaultChanges = new Dictionary<string, object?> { [C.KeyVersion] = newKeyVersion, [C.RotationPending] = true };
        if (meta is not null)
        {
            // The meta revision goes up by one; for example 7 becomes 8, after a check that 7
            // still has headroom under RevisionCeiling.
            RequireHeadroom(lease.Vault.GetInt(C.MetaRevision), L.RevisionCeiling, D.RevisionCeiling);
            vaultChanges[C.Meta] = meta;
            vaultChanges[C.MetaRevision] = lease.Vault.GetInt(C.MetaRevision) + 1;
        }
        // CommitItems writes these vault changes together with the revision reservation in one
        // guarded update, then writes the accepted item keys.
        revision = await CommitItems(lease, plan, userId, vaultChanges);
        // Only the members sent in this batch get the new key and version; any other member keeps
        // the older KeyVersion, and that keeps the rotation pending.
        foreach (var (memberId, sealedVaultKey) in members)
            Require(await _store.UpdateByConditions(Tables.VaultMembers, new() { [C.SealedVaultKey] = sealedVaultKey, [C.KeyVersion] = newKeyVersion },
                [Where(C.Id, rows[memberId].Id)]));
        // The removal happens in whatever batch names it, after the reseals of that batch.
        if (removedRow is not null && !await _store.DeleteByIds(Tables.VaultMembers, [removedRow.Id])) throw StoreFault(null);

        var pending = true;
        // Both counts must be zero: no membership row, PENDING invitations included, and no live
        // item below newKeyVersion; tombstones are left out of the item count.
        if (request.IsFinalBatch
            && await _store.Count(Tables.VaultMembers, [Where(C.VaultId, request.VaultId), Where(C.KeyVersion, newKeyVersion, AttributeCondition.LessThan)]) == 0
            && await _store.Count(Tables.Items, [Where(C.VaultId, request.VaultId), Where(C.IsDeleted, false), Where(C.KeyVersion, newKeyVersion, AttributeCondition.LessThan)]) == 0)
        {
            // RotationPending is cleared under the same lease guard as the other vault writes.
            Require(await _store.UpdateByConditions(Tables.Vaults, new() { [C.RotationPending] = false }, lease.Guard));
            pending = false;
        }
        // Completion wins over removal: a final batch that also removes a member reports
        // VAULT_KEY_ROTATED.
        var code = !pending ? Done.OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_KEY_ROTATED
            : removedRow is not null ? Done.OBROVIK_APP_CAPTAIN_PASSWORD_MEMBER_REMOVED
            : Done.OBROVIK_APP_CAPTAIN_PASSWORD_ROTATION_IN_PROGRESS;
        // The outcomes tell the client which rekeys were refused, so it can send those again in a
        // later batch.
        return code.GetAPIResult(new VaultWriteResponseModel
        {
            VaultId = request.VaultId,
            Revision = revision,
            KeyVersion = newKeyVersion,
            RotationPending = pending,
            Outcomes = plan.Outcomes,
        });
    });

    /// <summary>The caller's PENDING membership of a vault that is not being deleted, else NOT_FOUND.</summary>
    private async Task<CaptainPasswordRecord> FindInvitation(Guid vaultId, Guid userId)
    {
        RequireReference(vaultId);
        var invitation = await FindMember(vaultId, userId);
        // The vault is only fetched when the caller's row is PENDING; an ACTIVE membership or no
        // row at all leaves it null and ends in NOT_FOUND.
        var vault = invitation?.GetString(C.Status) == CaptainPasswordMemberStatus.Pending ? await _store.GetById(Tables.Vaults, vaultId) : null;
        if (vault is null || vault.GetBool(C.DeletePending)) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_NOT_FOUND, D.VaultId);
        // A non-null vault implies a PENDING row was found, so the invitation is non-null here.
        return invitation!;
    }

    /// <summary>
    /// Both the OWNER rank and ACTIVE status are needed, so a PENDING invitation with role OWNER
    /// does not count as an owner here.
    /// </summary>
    private static bool IsActiveOwner(CaptainPasswordRecord member) =>
        RankOf(member) == CaptainPasswordRole.Owner && member.GetString(C.Status) == CaptainPasswordMemberStatus.Active;

    private async Task<MemberResponseModel> ReadMember(Guid vaultId, Guid userId)
    {
        var row = await FindMember(vaultId, userId) ?? throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_NOT_FOUND, D.UserId);
        // The directory is asked for this one user only.
        return ToMember(row, await _directory.GetPeople([userId]));
    }

    private static MemberResponseModel ToMember(CaptainPasswordRecord row, Dictionary<Guid, CaptainPasswordPerson> people)
    {
        var userId = row.GetGuid(C.UserId) ?? Guid.Empty;
        // A user the directory does not return gets an empty Username and null display name, email
        // and photo.
        people.TryGetValue(userId, out var person);
        return new MemberResponseModel
        {
            UserId = userId,
            Username = person?.Username ?? "",
            DisplayName = person?.DisplayName,
            Email = person?.Email,
            Photo = person?.Photo,
            Role = row.GetString(C.Role),
            Status = row.GetString(C.Status),
            KeyVersion = row.GetInt(C.KeyVersion),
            InvitedBy = row.GetGuid(C.InvitedBy) ?? Guid.Empty,
        };
    }
}
