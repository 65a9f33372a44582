/*
 * Vaults, sync and items of the password service. Every item write takes the vault lease, checks each
 * item against its expected revision and the vault's key version, reserves one new vault revision per
 * accepted write and stamps it on the item, so Sync can page a vault's changes by revision. A delete
 * leaves a tombstone (IsDeleted, DeletedAtRevision) that syncs like any other change.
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
    /// <summary>
    /// The validated fields of a vault the client creates, passed from ReadNewVault to InsertVault.
    /// </summary>
    private sealed record NewVault(Guid Id, string Meta, string SealedVaultKey, int KeyVersion);

    /// <summary>
    /// Upsert writes both key and data, Delete makes a tombstone, and Rekey replaces only the item
    /// key and its key version.
    /// </summary>
    private enum ItemWriteKind { Upsert, Delete, Rekey }

    /// <summary>
    /// KeyVersion stays 0 for deletes; PlanItems skips the key-version check for Delete, so that
    /// value is never compared.
    /// </summary>
    private sealed record ItemWrite(Guid Id, ItemWriteKind Kind, int ExpectedRevision, string? ItemKey = null, string? Data = null, int KeyVersion = 0);

    /// <summary>What a batch of item writes will do: an outcome per item, the refusal behind each
    /// refused one, the items as stored before, and the accepted writes in order.</summary>
    private sealed class ItemPlan
    {
        /// <summary>
        /// One outcome per write, in the order of the writes; the response returns this list as it
        /// stands.
        /// </summary>
        public List<ItemOutcomeResponseModel> Outcomes { get; } = [];
        /// <summary>
        /// Keyed by item id; WriteOne reads the refusal of its single write from here.
        /// </summary>
        public Dictionary<Guid, (ErrorCode Code, string? Detail)> Refusals { get; } = [];
        /// <summary>
        /// Stored rows for the requested ids, from any vault, so that ids held by another vault can
        /// be detected.
        /// </summary>
        public Dictionary<Guid, CaptainPasswordRecord> Existing { get; init; } = [];
        /// <summary>
        /// Each accepted entry shares its outcome object with Outcomes, so CommitItems can turn it
        /// into a conflict after a lost store race.
        /// </summary>
        public List<(ItemWrite Write, CaptainPasswordRecord? Current, ItemOutcomeResponseModel Outcome)> Accepted { get; } = [];
    }

    //vaults

    public Task<APIResult> ListVaults(object obj) => Handle(async () =>
    {
        var userId = await CurrentUserId();
        var vaults = new List<VaultResponseModel>();
        // Every membership row of the caller is loaded, PENDING ones included, with one vault
        // lookup each.
        foreach (var member in await _store.Find(Tables.VaultMembers, [Where(C.UserId, userId)]))
        {
            var vault = await _store.GetById(Tables.Vaults, member.GetGuid(C.VaultId) ?? Guid.Empty);
            // A vault that is gone or marked DeletePending is left out of the list.
            if (vault is not null && !vault.GetBool(C.DeletePending)) vaults.Add(await ToVault(vault, member));
        }
        return Done.OBROVIK_APP_CAPTAIN_PASSWORD_VAULTS_LOADED.GetAPIResult(vaults);
    });

    /// <summary>A shared vault with the client's id, owned by the caller, whose account must be set up.</summary>
    public Task<APIResult> CreateVault(object obj) => Handle<CreateVaultRequestModel>(obj, async request =>
    {
        var userId = await CurrentUserId();
        // All fields are validated before the account check and the insert.
        var vault = ReadNewVault(request.Id, D.Id, request.Meta, request.SealedVaultKey, request.KeyVersion);
        if (await FindAccount(userId) is null) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_NOT_SET_UP);
        // InsertVault also creates the caller's ACTIVE owner membership with the sealed vault key.
        await InsertVault(vault, userId, isPersonal: false);
        // The vault is read back through the access check so the response shows the stored
        // records.
        var (created, member) = await RequireAccess(vault.Id, userId, CaptainPasswordRole.Owner);
        return Done.OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_CREATED.GetAPIResult(await ToVault(created, member));
    });

    /// <summary>Replaces the encrypted vault meta (name and the like) if ExpectedRevision is its MetaRevision.</summary>
    public Task<APIResult> UpdateVaultMeta(object obj) => Handle<UpdateVaultMetaRequestModel>(obj, async request =>
    {
        var userId = await CurrentUserId();
        var meta = RequireSymmetricBlob(request.Meta, D.Meta, L.DataMaxBytes);
        // ExpectedRevision is compared with MetaRevision, not with the vault's item revision.
        var expected = RequireExpectedRevision(request.ExpectedRevision, nameof(request.ExpectedRevision));
        await RequireAccess(request.VaultId, userId, CaptainPasswordRole.Owner);
        await using var lease = await VaultLease.Acquire(_store, request.VaultId);
        var keyVersion = lease.Vault.GetInt(C.KeyVersion);
        // KeyVersion is optional here; when sent it must match the vault's current version.
        if (request.KeyVersion is int stated && stated != keyVersion) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_KEY_VERSION_STALE, D.KeyVersion);
        var current = lease.Vault.GetInt(C.MetaRevision);
        // The conflict's Revision field carries the current MetaRevision, which the client resends
        // as ExpectedRevision.
        if (current != expected)
            return Conflict(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_REVISION_CONFLICT, new ConflictResponseModel { VaultId = request.VaultId, Revision = current });
        RequireHeadroom(current, L.RevisionCeiling, D.RevisionCeiling);
        // The lease guard makes the write fail when the lease no longer holds; Applied false then
        // reports a conflict with LockToken as the detail.
        var written = await _store.UpdateByConditions(Tables.Vaults, new() { [C.Meta] = meta, [C.MetaRevision] = current + 1 }, lease.Guard);
        Require(written);
        if (!written.Applied) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_REVISION_CONFLICT, C.LockToken);
        // Revision in this response is the new MetaRevision, not the vault's item revision.
        return Done.OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_UPDATED.GetAPIResult(new VaultWriteResponseModel
        {
            VaultId = request.VaultId,
            Revision = current + 1,
            KeyVersion = keyVersion,
            RotationPending = lease.Vault.GetBool(C.RotationPending),
        });
    });

    /// <summary>
    /// Deletes a shared vault the caller owns: it is marked DeletePending, its items are drained page by
    /// page, then its members and the vault go. VAULT_DELETE_IN_PROGRESS asks for the request again.
    /// </summary>
    public Task<APIResult> DeleteVault(object obj) => Handle<DeleteVaultRequestModel>(obj, async request =>
    {
        var userId = await CurrentUserId();
        // The request must carry the exact confirmation value, else INVALID_REQUEST_DATA naming
        // Confirm.
        if (request.Confirm != DeleteConfirmation) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_REQUEST_DATA, nameof(request.Confirm));
        // whileDeleting lets a repeated request reach a vault already marked DeletePending, so an
        // unfinished delete can go on.
        var (vault, _) = await RequireAccess(request.VaultId, userId, CaptainPasswordRole.Owner, whileDeleting: true);
        if (vault.GetBool(C.IsPersonal)) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_PERSONAL_VAULT);
        // False means items remained after this call's pages; VAULT_DELETE_IN_PROGRESS asks for
        // the request again.
        var done = await PurgeVault(request.VaultId);
        return (done ? Done.OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_DELETED : Done.OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_DELETE_IN_PROGRESS)
            .GetAPIResult(new VaultWriteResponseModel { VaultId = request.VaultId });
    });

    //sync

    /// <summary>
    /// The changes of one vault after SinceRevision (VaultId, at most Limit items), or of several
    /// (Vaults, at most MaxItems items across them), in revision order with HasMore per vault.
    /// </summary>
    public Task<APIResult> Sync(object obj) => Handle<SyncRequestModel>(obj, async request =>
    {
        var userId = await CurrentUserId();
        // A VaultId selects the single-vault form; Vaults is then not read.
        if (request.VaultId is Guid vaultId)
        {
            // Limit is clamped: null takes DefaultSyncPageSize, and 0 becomes 1.
            var limit = Math.Clamp(request.Limit ?? L.DefaultSyncPageSize, 1, L.MaxSyncPageSize);
            return Done.OBROVIK_APP_CAPTAIN_PASSWORD_SYNC_LOADED.GetAPIResult(await SyncVault(vaultId, request.SinceRevision, limit, userId));
        }
        if (request.Vaults is not { Count: > 0 }) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_REQUEST_DATA, D.VaultId);
        // At most MaxVaultsPerUser cursors, each vault at most once.
        RequireBatchSize(request.Vaults.Count, L.MaxVaultsPerUser, D.VaultId);
        RequireDistinct(request.Vaults.Select(cursor => cursor.VaultId).ToList());
        // One item budget is shared across the cursors in order.
        var budget = Math.Clamp(request.MaxItems ?? L.DefaultSyncPageSize, 1, L.MaxSyncPageSize);
        var pages = new List<SyncVaultResponseModel>();
        foreach (var cursor in request.Vaults)
        {
            var page = await SyncVault(cursor.VaultId, cursor.SinceRevision, budget, userId);
            // Each page returns at most its limit, so the budget never drops below zero; with a
            // budget of 100 and a first vault returning 100 items, the later vaults get limit 0
            // and only their state and HasMore.
            budget -= page.Items.Count;
            pages.Add(page);
        }
        return Done.OBROVIK_APP_CAPTAIN_PASSWORD_SYNC_LOADED.GetAPIResult(pages);
    });

    private async Task<SyncVaultResponseModel> SyncVault(Guid vaultId, int sinceRevision, int limit, Guid userId)
    {
        // SinceRevision goes through the same check as an expected revision.
        var since = RequireExpectedRevision(sinceRevision, "SinceRevision");
        var (vault, _) = await RequireAccess(vaultId, userId, CaptainPasswordRole.Viewer);
        // The filter has no IsDeleted condition, so tombstones are returned as changes too.
        List<DatabaseQuerySearchItem> changed = [Where(C.VaultId, vaultId), Where(C.Revision, since, AttributeCondition.GreaterThan)];
        // One row more than the limit is fetched to tell whether more remain: with limit 50, 51
        // rows set HasMore and 50 are returned.
        var items = limit > 0 ? await _store.Find(Tables.Items, changed, C.Revision, limit + 1) : [];
        return new SyncVaultResponseModel
        {
            VaultId = vaultId,
            Revision = vault.GetInt(C.Revision),
            MetaRevision = vault.GetInt(C.MetaRevision),
            Meta = vault.GetString(C.Meta),
            KeyVersion = vault.GetInt(C.KeyVersion),
            RotationPending = vault.GetBool(C.RotationPending),
            HasMore = limit > 0 ? items.Count > limit : await _store.Count(Tables.Items, changed) > 0,
            Items = items.Take(limit).Select(ToItem).ToList(),
        };
    }

    //items

    /// <summary>
    /// Creates (ExpectedRevision 0) or updates one item. A refusal carries the conflict: the current
    /// revision and, while the item is live, the stored item.
    /// </summary>
    public Task<APIResult> PutItem(object obj) => Handle<PutItemRequestModel>(obj, async request =>
    {
        var userId = await CurrentUserId();
        // allowDelete is false, so blank Data and ItemKey fail validation instead of becoming a
        // delete.
        var write = ReadItemWrite(request, allowDelete: false);
        return await WriteOne(request.VaultId, userId, write, Done.OBROVIK_APP_CAPTAIN_PASSWORD_ITEM_SAVED);
    });

    /// <summary>
    /// A batch of item writes to one vault; an entry without Data and ItemKey deletes the item. A batch
    /// of one kind takes MaxItemsPerPut entries, a mixed one MaxMixedItemsPerPut. Each entry gets its
    /// own outcome; ITEMS_PARTIALLY_APPLIED says that some were refused.
    /// </summary>
    public Task<APIResult> PutItems(object obj) => Handle<PutItemsRequestModel>(obj, async request =>
    {
        var userId = await CurrentUserId();
        var entries = request.Items ?? [];
        // An entry counts as a delete when both Data and ItemKey are blank, the same test
        // ReadItemWrite applies.
        var deletes = entries.Count(entry => string.IsNullOrWhiteSpace(entry.Data) && string.IsNullOrWhiteSpace(entry.ItemKey));
        var mixed = deletes > 0 && deletes < entries.Count;
        // A batch that is all upserts or all deletes may hold MaxItemsPerPut entries; a batch
        // mixing both is held to MaxMixedItemsPerPut.
        RequireBatchSize(entries.Count, mixed ? L.MaxMixedItemsPerPut : L.MaxItemsPerPut, D.Items);
        var writes = entries.Select(entry => ReadItemWrite(entry, allowDelete: true)).ToList();
        RequireDistinct(writes.Select(write => write.Id).ToList());
        await RequireAccess(request.VaultId, userId, CaptainPasswordRole.Editor);
        await using var lease = await VaultLease.Acquire(_store, request.VaultId);
        // Writes are planned against the key version read under the lease, so upserts sealed under
        // an older key are refused per item.
        var plan = await PlanItems(request.VaultId, lease.Vault.GetInt(C.KeyVersion), writes);
        var revision = await CommitItems(lease, plan, userId);
        // Refused entries do not fail the request; the code only says whether each outcome was
        // applied.
        var code = plan.Outcomes.All(outcome => outcome.Applied)
            ? Done.OBROVIK_APP_CAPTAIN_PASSWORD_ITEMS_SAVED
            : Done.OBROVIK_APP_CAPTAIN_PASSWORD_ITEMS_PARTIALLY_APPLIED;
        return code.GetAPIResult(new VaultWriteResponseModel
        {
            VaultId = request.VaultId,
            Revision = revision,
            KeyVersion = lease.Vault.GetInt(C.KeyVersion),
            RotationPending = lease.Vault.GetBool(C.RotationPending),
            Outcomes = plan.Outcomes,
        });
    });

    /// <summary>Turns a live item into a tombstone if ExpectedRevision is its revision.</summary>
    public Task<APIResult> DeleteItem(object obj) => Handle<DeleteItemRequestModel>(obj, async request =>
    {
        var userId = await CurrentUserId();
        // The id is checked with RequireReference here, while puts use RequireClientId.
        var write = new ItemWrite(RequireReference(request.Id), ItemWriteKind.Delete,
            RequireExpectedRevision(request.ExpectedRevision, nameof(request.ExpectedRevision)));
        return await WriteOne(request.VaultId, userId, write, Done.OBROVIK_APP_CAPTAIN_PASSWORD_ITEM_DELETED);
    });

    private async Task<APIResult> WriteOne(Guid vaultId, Guid userId, ItemWrite write, SuccessCode success)
    {
        await RequireAccess(vaultId, userId, CaptainPasswordRole.Editor);
        await using var lease = await VaultLease.Acquire(_store, vaultId);
        // The single write goes through the same plan and commit as a batch.
        var plan = await PlanItems(vaultId, lease.Vault.GetInt(C.KeyVersion), [write]);
        var revision = await CommitItems(lease, plan, userId);
        var outcome = plan.Outcomes[0];
        if (!outcome.Applied)
        {
            var (code, detail) = plan.Refusals[write.Id];
            // Only revision conflicts come back as a conflict response; every other refusal, such
            // as KEY_VERSION_STALE or NOT_FOUND, is thrown.
            if (code.Code != Errors.OBROVIK_APP_CAPTAIN_PASSWORD_REVISION_CONFLICT.Code) throw Fail(code, detail);
            plan.Existing.TryGetValue(write.Id, out var current);
            // The stored item is shown only when it belongs to this vault; an id held by another
            // vault reports revision 0 and no item.
            var visible = current is not null && current.GetGuid(C.VaultId) == vaultId;
            return Conflict(code, new ConflictResponseModel
            {
                VaultId = vaultId,
                ItemId = write.Id,
                Revision = visible ? current!.GetInt(C.Revision) : 0,
                Item = visible && !current!.GetBool(C.IsDeleted) ? ToItem(current) : null,
            }, detail);
        }
        return success.GetAPIResult(new VaultWriteResponseModel
        {
            VaultId = vaultId,
            ItemId = write.Id,
            Revision = revision,
            KeyVersion = lease.Vault.GetInt(C.KeyVersion),
            RotationPending = lease.Vault.GetBool(C.RotationPending),
        });
    }

    private static ItemWrite ReadItemWrite(PutItemEntryModel entry, bool allowDelete)
    {
        var id = RequireClientId(entry.Id, D.Id);
        var expected = RequireExpectedRevision(entry.ExpectedRevision, nameof(entry.ExpectedRevision));
        // With deletes allowed, blank Data and ItemKey make a Delete that carries only the id and
        // expected revision.
        if (allowDelete && string.IsNullOrWhiteSpace(entry.Data) && string.IsNullOrWhiteSpace(entry.ItemKey))
            return new ItemWrite(id, ItemWriteKind.Delete, expected);
        // An upsert needs both blobs and a key version; PlanItems later matches that version
        // against the vault's.
        return new ItemWrite(id, ItemWriteKind.Upsert, expected,
            RequireSymmetricBlob(entry.ItemKey, D.ItemKey, L.BlobMaxBytes),
            RequireSymmetricBlob(entry.Data, D.Data, L.DataMaxBytes),
            RequireKeyVersion(entry.KeyVersion));
    }

    /// <summary>
    /// Decides each write against the stored items: an id held by another vault conflicts without
    /// showing it; an upsert must carry the vault's key version; a create (expected revision 0) needs
    /// room under MaxItemsPerVault (tombstones count); every other write must name the current revision.
    /// </summary>
    private async Task<ItemPlan> PlanItems(Guid vaultId, int keyVersion, IReadOnlyList<ItemWrite> writes)
    {
        var ids = writes.Select(write => write.Id).ToList();
        var plan = new ItemPlan
        {
            Existing = ids.Count == 0 ? [] : (await _store.Find(Tables.Items, [Where(C.Id, ids, AttributeCondition.Includes)])).ToDictionary(row => row.Id),
        };
        // Room is counted only when some upsert names a new id; the count covers every row of the
        // vault, tombstones included.
        var room = writes.Any(write => write.Kind == ItemWriteKind.Upsert && !plan.Existing.ContainsKey(write.Id))
            ? L.MaxItemsPerVault - (int)await _store.Count(Tables.Items, [Where(C.VaultId, vaultId)])
            : 0;
        // The checks run in a fixed order, so each write gets the first refusal that applies.
        foreach (var write in writes)
        {
            plan.Existing.TryGetValue(write.Id, out var current);
            var foreign = current is not null && current.GetGuid(C.VaultId) != vaultId;
            var currentRevision = current is null || foreign ? (int?)null : current.GetInt(C.Revision);
            (ErrorCode Code, string? Detail)? refusal = null;
            if (foreign)
                refusal = (Errors.OBROVIK_APP_CAPTAIN_PASSWORD_REVISION_CONFLICT, D.DuplicateId);
            else if (write.Kind != ItemWriteKind.Delete && write.KeyVersion != keyVersion)
                refusal = (Errors.OBROVIK_APP_CAPTAIN_PASSWORD_KEY_VERSION_STALE, D.KeyVersion);
            else if (current is null && (write.Kind != ItemWriteKind.Upsert || write.ExpectedRevision != 0))
                refusal = (Errors.OBROVIK_APP_CAPTAIN_PASSWORD_NOT_FOUND, D.Id);
            else if (current is null && room-- <= 0)
                refusal = (Errors.OBROVIK_APP_CAPTAIN_PASSWORD_LIMIT_REACHED, D.ItemsPerVault);
            else if (current is not null && currentRevision != write.ExpectedRevision)
                refusal = (Errors.OBROVIK_APP_CAPTAIN_PASSWORD_REVISION_CONFLICT, write.ExpectedRevision == 0 && write.Kind == ItemWriteKind.Upsert ? D.DuplicateId : null);

            // CurrentRevision is the stored revision, null for new or foreign ids; CommitItems
            // overwrites it with the new revision for accepted writes.
            var outcome = new ItemOutcomeResponseModel { Id = write.Id, Applied = refusal is null, ErrorCode = refusal?.Code.Code, CurrentRevision = currentRevision };
            plan.Outcomes.Add(outcome);
            if (refusal is { } refused) plan.Refusals[write.Id] = refused;
            else plan.Accepted.Add((write, current, outcome));
        }
        return plan;
    }

    /// <summary>
    /// Under the lease: reserves one vault revision per accepted write (together with any other vault
    /// change), then writes the items, each stamped with its revision, guarded by its expected revision.
    /// Returns the vault's revision afterwards.
    /// </summary>
    private async Task<int> CommitItems(VaultLease lease, ItemPlan plan, Guid userId, Dictionary<string, object?>? vaultChanges = null)
    {
        var revision = lease.Vault.GetInt(C.Revision);
        vaultChanges ??= [];
        if (plan.Accepted.Count > 0)
        {
            // The last revision to be stamped is checked: at revision 10 with three accepted
            // writes, 12 is checked against RevisionCeiling, the vault moves to 13 and the items
            // get 11, 12 and 13.
            RequireHeadroom(revision + plan.Accepted.Count - 1, L.RevisionCeiling, D.RevisionCeiling);
            vaultChanges[C.Revision] = revision + plan.Accepted.Count;
        }
        // The vault is written even with no accepted item when other changes were passed, as a
        // rotation batch does.
        if (vaultChanges.Count > 0)
        {
            // Reserving the revisions first under the lease guard means that a lost lease stops
            // the batch before any item is written.
            var reserved = await _store.UpdateByConditions(Tables.Vaults, vaultChanges, lease.Guard);
            Require(reserved);
            if (!reserved.Applied) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_REVISION_CONFLICT, C.LockToken);
        }

        var creates = new List<Dictionary<string, object?>>();
        foreach (var (write, current, outcome) in plan.Accepted)
        {
            // Revisions are handed out in the order the writes were accepted.
            outcome.CurrentRevision = ++revision;
            if (current is null)
            {
                // New items are collected and inserted together after the loop; every create has
                // the same columns, so the first one's keys serve for all.
                creates.Add(new()
                {
                    [C.Id] = write.Id, [C.VaultId] = lease.VaultId, [C.ItemKey] = write.ItemKey, [C.KeyVersion] = write.KeyVersion,
                    [C.Data] = write.Data, [C.Revision] = revision, [C.IsDeleted] = false,
                });
                continue;
            }
            Dictionary<string, object?> data = write.Kind switch
            {
                ItemWriteKind.Delete => new() { [C.Revision] = revision, [C.IsDeleted] = true, [C.DeletedAtRevision] = revision },
                ItemWriteKind.Rekey => new() { [C.ItemKey] = write.ItemKey, [C.KeyVersion] = write.KeyVersion, [C.Revision] = revision },
                _ => new()
                {
                    [C.ItemKey] = write.ItemKey, [C.KeyVersion] = write.KeyVersion, [C.Data] = write.Data,
                    [C.Revision] = revision, [C.IsDeleted] = false, [C.DeletedAtRevision] = null,
                },
            };
            // The update also requires the expected revision and this vault, so a row changed
            // since planning is not overwritten.
            var written = await _store.UpdateByConditions(Tables.Items, data,
                [Where(C.Id, write.Id), Where(C.VaultId, lease.VaultId), Where(C.Revision, write.ExpectedRevision)]);
            Require(written);
            if (!written.Applied)
            {
                // A lost race turns the outcome into a conflict; the revision reserved for it
                // stays used, so item revisions can skip a number, which Sync tolerates because it
                // asks for revisions greater than a given one.
                outcome.Applied = false;
                outcome.ErrorCode = Errors.OBROVIK_APP_CAPTAIN_PASSWORD_REVISION_CONFLICT.Code;
                outcome.CurrentRevision = null;
                plan.Refusals[write.Id] = (Errors.OBROVIK_APP_CAPTAIN_PASSWORD_REVISION_CONFLICT, null);
            }
        }
        if (creates.Count > 0) Require(await _store.InsertMany(Tables.Items, creates[0].Keys.ToList(), creates, userId));
        // With accepted writes this equals the revision written to the vault; with none it is the
        // vault's revision unchanged.
        return revision;
    }

    private static NewVault ReadNewVault(string id, string idField, string meta, string sealedVaultKey, int keyVersion) => new(
        RequireClientId(id, idField),
        RequireSymmetricBlob(meta, D.Meta, L.DataMaxBytes),
        RequireSealedKey(sealedVaultKey, D.SealedVaultKey),
        RequireKeyVersion(keyVersion));

    /// <summary>The vault and the creator's active OWNER membership holding the sealed vault key.</summary>
    private async Task InsertVault(NewVault vault, Guid userId, bool isPersonal)
    {
        // The caller's vault count includes their PENDING invitations.
        RequireHeadroom((int)await _store.Count(Tables.VaultMembers, [Where(C.UserId, userId)]), L.MaxVaultsPerUser, D.VaultsPerUser);
        // An id already taken is refused as INVALID_CIPHERTEXT with DuplicateId; the Duplicate
        // check after the insert covers a vault created between the lookup and the insert.
        if (await _store.GetById(Tables.Vaults, vault.Id) is not null) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, D.DuplicateId);
        // A new vault starts at item revision 0 and MetaRevision 1, neither pending flag set.
        var inserted = await _store.Insert(Tables.Vaults, new()
        {
            [C.Id] = vault.Id, [C.IsPersonal] = isPersonal, [C.Meta] = vault.Meta, [C.KeyVersion] = vault.KeyVersion,
            [C.Revision] = 0, [C.MetaRevision] = 1, [C.RotationPending] = false, [C.DeletePending] = false,
        }, userId);
        if (inserted.Duplicate) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_CIPHERTEXT, D.DuplicateId);
        Require(inserted);
        Require(await _store.Insert(Tables.VaultMembers, new()
        {
            [C.VaultId] = vault.Id, [C.UserId] = userId, [C.Role] = CaptainPasswordRoles.Owner, [C.Status] = CaptainPasswordMemberStatus.Active,
            [C.SealedVaultKey] = vault.SealedVaultKey, [C.KeyVersion] = vault.KeyVersion, [C.InvitedBy] = userId,
        }, userId));
    }

    /// <summary>
    /// Marks the vault DeletePending and drains its items, VaultDeletePageSize at a time for at most
    /// VaultDeleteMaxPages pages; once none are left, its members and the vault are deleted. False
    /// while items remain.
    /// </summary>
    private async Task<bool> PurgeVault(Guid vaultId)
    {
        // The lease is taken with whileDeleting, so a vault already marked DeletePending can be
        // drained again.
        await using (var lease = await VaultLease.Acquire(_store, vaultId, whileDeleting: true))
        {
            // DeletePending is written once; it keeps the vault out of ListVaults and invitation
            // lookups while draining goes on.
            if (!lease.Vault.GetBool(C.DeletePending))
                Require(await _store.UpdateByConditions(Tables.Vaults, new() { [C.DeletePending] = true }, lease.Guard));
            for (var page = 0; page < L.VaultDeleteMaxPages; page++)
            {
                var ids = (await _store.Find(Tables.Items, [Where(C.VaultId, vaultId)], limit: L.VaultDeletePageSize)).Select(row => row.Id).ToList();
                if (!await _store.DeleteByIds(Tables.Items, ids)) throw StoreFault(null);
                // A short page means the vault's items are exhausted, so the loop ends early.
                if (ids.Count < L.VaultDeletePageSize) break;
            }
            // Items left after VaultDeleteMaxPages pages make this call return false without
            // touching members.
            if (await _store.Count(Tables.Items, [Where(C.VaultId, vaultId)]) > 0) return false;
            // Members are deleted while the lease is still held; the vault itself is deleted after
            // the lease is released.
            if (!await _store.DeleteByServerResolvedId(Tables.VaultMembers, C.VaultId, vaultId)) throw StoreFault(null);
        }
        return await _store.DeleteByIds(Tables.Vaults, [vaultId]) ? true : throw StoreFault(null);
    }

    private async Task<VaultResponseModel> ToVault(CaptainPasswordRecord vault, CaptainPasswordRecord member) => new()
    {
        Id = vault.Id,
        IsPersonal = vault.GetBool(C.IsPersonal),
        Meta = vault.GetString(C.Meta),
        KeyVersion = vault.GetInt(C.KeyVersion),
        Revision = vault.GetInt(C.Revision),
        MetaRevision = vault.GetInt(C.MetaRevision),
        RotationPending = vault.GetBool(C.RotationPending),
        CreatedBy = vault.GetGuid(C.CreatedBy) ?? Guid.Empty,
        Role = member.GetString(C.Role),
        Status = member.GetString(C.Status),
        SealedVaultKey = member.GetString(C.SealedVaultKey),
        MyKeyVersion = member.GetInt(C.KeyVersion),
        MemberCount = await _store.Count(Tables.VaultMembers, [Where(C.VaultId, vault.Id)]),
    };

    private static ItemResponseModel ToItem(CaptainPasswordRecord item) => new()
    {
        Id = item.Id,
        ItemKey = item.GetString(C.ItemKey),
        KeyVersion = item.GetInt(C.KeyVersion),
        Data = item.GetString(C.Data),
        Revision = item.GetInt(C.Revision),
        IsDeleted = item.GetBool(C.IsDeleted),
        DeletedAtRevision = item[C.DeletedAtRevision] is null ? null : item.GetInt(C.DeletedAtRevision),
        CreatedBy = item.GetGuid(C.CreatedBy) ?? Guid.Empty,
        LastUpdatedBy = item.GetGuid("LastUpdatedBy") ?? item.GetGuid(C.CreatedBy) ?? Guid.Empty,
    };
}
