/*
 * The password service's main class. The host routes each OBROVIK_APP_CAPTAIN_PASSWORD_* action to one
 * public method here (one per ICaptainPasswordApp operation). Vaults are end-to-end encrypted: the
 * server checks the shape and size of the ciphertext and wrapped keys the client sends, stores them as
 * sent and hands them back; it holds no key and decrypts nothing. Concurrent writers to one vault are
 * ordered by revision checks and a vault-wide lease lock (LockToken / LockedAt on the vault record).
 * This file holds the lifecycle, the shared helpers, the account keys and the legacy migration.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Captain.Password.Constants;
using TalteRex.App.Captain.Password.Enums;
using TalteRex.App.Captain.Password.Extensions;
using TalteRex.App.Captain.Password.Interfaces;
using TalteRex.App.Captain.Password.Models.Vault;
using TalteRex.App.Captain.Password.Services;
using static TalteRex.App.Captain.Password.Services.CaptainPasswordStore;
using static TalteRex.App.Captain.Password.Services.CaptainPasswordValidation;
using C = TalteRex.App.Captain.Password.Constants.CaptainPasswordColumns;
using D = TalteRex.App.Captain.Password.Constants.CaptainPasswordDetail;
using L = TalteRex.App.Captain.Password.Constants.CaptainPasswordLimits;
using Tables = TalteRex.App.Captain.Password.Constants.CaptainPasswordAppCollections;

namespace TalteRex.App.Captain.Password;

public partial class CaptainPasswordApp : TalteRexAppBase, ICaptainPasswordApp
{
    /// <summary>
    /// The five collections, in the order Install creates or registers them and UnInstall removes
    /// them; a failure on one stops the loop, so later ones in the list are left untouched.
    /// </summary>
    private static readonly string[] CollectionNames = [Tables.Passwords, Tables.Accounts, Tables.Vaults, Tables.VaultMembers, Tables.Items];
    // The confirmation word that DeleteAccount and DeleteVault require in Confirm.
    private const string DeleteConfirmation = "DELETE";
    private readonly IComponentContext _componentContext;
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly CaptainPasswordStore _store;
    private readonly CaptainPasswordDirectory _directory;

    /// <summary>
    /// Both the store and the directory are built here from the same component context, and the
    /// directory reads through that store, so every database call in this class goes through one
    /// CaptainPasswordStore instance.
    /// </summary>
    public CaptainPasswordApp(IComponentContext componentContext, IHttpContextAccessor contextAccessor)
    {
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in CaptainPasswordApp");
        _contextAccessor = contextAccessor;
        _store = new CaptainPasswordStore(componentContext);
        _directory = new CaptainPasswordDirectory(_store);
    }

    /// <summary>
    /// These are expression-bodied properties, so the code tables are fetched again on each access
    /// rather than cached in a field.
    /// </summary>
    private static CaptainPasswordAppErrorCodes Errors => ErrorCodes.Get().CaptainPasswordApp();
    private static CaptainPasswordAppSuccessCodes Done => SuccessCodes.Get().CaptainPasswordApp();

    public override string GetCode() => "OBROVIK_APP_CAPTAIN_PASSWORD";

    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// Schema creates the five collections from their definition files; Data registers them.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
    {
        // A thrown exception in any phase becomes a GENERIC result carrying the exception message
        // instead of propagating to the host.
        try
        {
            if (phase == OBROVIKInstallationPhase.PreInstall)
                return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
            // Schema and Data walk the same collection list and the same definition file per
            // collection; only the database action and its request model differ between the two
            // phases.
            if (phase == OBROVIKInstallationPhase.Schema || phase == OBROVIKInstallationPhase.Data)
            {
                foreach (var collection in CollectionNames)
                {
                    var definition = _componentContext.Storage.ReadFileFromInstallation(collection + ".json");
                    var result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = phase == OBROVIKInstallationPhase.Schema
                            ? Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject
                            : Actions.Get().Provider().Database().InsertCollectionInformation,
                        Data = phase == OBROVIKInstallationPhase.Schema
                            ? new CreateCollectionUsingDefinitionFileObjectModel { CollectionDefinition = definition }
                            : new InsertCollectionInformationModel { CollectionDefinition = definition },
                    });
                    // The first failing action result is handed back unchanged, so the caller sees
                    // the database provider's own error for that collection.
                    if (!result.Success) return result;
                }
                return phase == OBROVIKInstallationPhase.Schema
                    ? SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult()
                    : SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
            }
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
        }
        // Any phase other than PreInstall, Schema and Data ends here with COMPONENT_INSTALLED
        // without touching the database.
        return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
    }

    /// <summary>
    /// Data removes the collections' registry rows; Schema drops the collections.
    /// </summary>
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            if (phase == OBROVIKUnInstallationPhase.PreUninstall)
                return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
            // Data deletes the registry rows keyed by this app's code and the collection name,
            // while Schema drops the collection itself; both stop at the first failed result.
            if (phase == OBROVIKUnInstallationPhase.Data || phase == OBROVIKUnInstallationPhase.Schema)
            {
                foreach (var collection in CollectionNames)
                {
                    var result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = phase == OBROVIKUnInstallationPhase.Data
                            ? Actions.Get().Provider().Database().DeleteCollectionInformation
                            : Actions.Get().Provider().Database().DeleteCollection,
                        Data = phase == OBROVIKUnInstallationPhase.Data
                            ? new DeleteCollectionInformationModel { Code = GetCode(), CollectionName = collection }
                            : new DeleteCollectionModel { Collection = collection },
                    });
                    if (!result.Success) return result;
                }
                return phase == OBROVIKUnInstallationPhase.Data
                    ? SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult()
                    : SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
            }
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
        }
        // Any other uninstall phase falls through to COMPONENT_UNINSTALLED with no database work.
        return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
    }

    //account keys

    public Task<APIResult> GetAccount(object obj) => Handle(async () =>
        Done.OBROVIK_APP_CAPTAIN_PASSWORD_ACCOUNT_LOADED.GetAPIResult(await ReadAccount(await CurrentUserId())));

    /// <summary>
    /// Registers the caller's KDF settings and wrapped keys (KeysRevision 1), and optionally the first,
    /// personal vault in the same request.
    /// </summary>
    public Task<APIResult> SetupAccount(object obj) => Handle<SetupAccountRequestModel>(obj, async request =>
    {
        // Every field is validated before the first database read, so a malformed request fails
        // without a lookup. A missing RecoveryWrappedAccountKey is allowed and stored as whatever
        // AllowSymmetricBlob returns for it; the public key must be exactly PublicKeyBytes long
        // because its minimum and maximum are the same limit.
        var userId = await CurrentUserId();
        var keys = new Dictionary<string, object?>
        {
            [C.UserId] = userId,
            [C.KdfAlgorithm] = RequireKdfAlgorithm(request.KdfAlgorithm),
            [C.KdfParams] = RequireKdfParams(request.KdfParams),
            [C.KdfSalt] = RequireBase64UrlValue(request.KdfSalt, D.KdfSalt, L.KdfSaltMinBytes, L.KdfSaltMaxBytes),
            [C.MasterWrappedAccountKey] = RequireSymmetricBlob(request.MasterWrappedAccountKey, D.MasterWrappedAccountKey, L.BlobMaxBytes),
            [C.RecoveryWrappedAccountKey] = AllowSymmetricBlob(request.RecoveryWrappedAccountKey, D.RecoveryWrappedAccountKey, L.BlobMaxBytes),
            [C.PublicKey] = RequireBase64UrlValue(request.PublicKey, D.PublicKey, L.PublicKeyBytes, L.PublicKeyBytes),
            [C.WrappedPrivateKey] = RequireSymmetricBlob(request.WrappedPrivateKey, D.WrappedPrivateKey, L.BlobMaxBytes),
            [C.KeysRevision] = 1,
        };
        // The personal vault is validated here, before the account is written, so a bad vault
        // payload cannot leave an account without its vault; a missing KeyVersion is passed as 0.
        var personal = string.IsNullOrWhiteSpace(request.VaultId)
            ? null
            : ReadNewVault(request.VaultId, D.VaultId, request.Meta, request.SealedVaultKey, request.KeyVersion ?? 0);
        // The early lookup gives the common repeat a clean answer; the Duplicate check on the
        // insert below covers two setups racing past this lookup at once.
        if (await FindAccount(userId) is not null) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_ALREADY_SET_UP);
        var inserted = await _store.Insert(Tables.Accounts, keys, userId);
        if (inserted.Duplicate) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_ALREADY_SET_UP);
        Require(inserted);
        // The vault is inserted only after the account row exists; if this insert fails, the
        // account stays and a repeat of the request is refused with ALREADY_SET_UP.
        if (personal is not null) await InsertVault(personal, userId, isPersonal: true);
        return Done.OBROVIK_APP_CAPTAIN_PASSWORD_ACCOUNT_SET_UP.GetAPIResult(await ReadAccount(userId));
    });

    /// <summary>
    /// Replaces the master-wrapped account key, and with it the KDF settings, the recovery-wrapped key
    /// or the wrapped private key when they are sent. Refused with KEYS_REVISION_CONFLICT unless
    /// ExpectedKeysRevision is the stored KeysRevision, which then goes up by one.
    /// </summary>
    public Task<APIResult> UpdateAccountKeys(object obj) => Handle<UpdateAccountKeysRequestModel>(obj, async request =>
    {
        var userId = await CurrentUserId();
        // ExpectedKeysRevision is checked for shape here, before the account is read, so a missing
        // value fails without touching the database.
        var expected = RequireExpectedRevision(request.ExpectedKeysRevision, nameof(request.ExpectedKeysRevision));
        var data = new Dictionary<string, object?>
        {
            [C.MasterWrappedAccountKey] = RequireSymmetricBlob(request.MasterWrappedAccountKey, D.MasterWrappedAccountKey, L.BlobMaxBytes),
        };
        // The KDF fields move together: sending any one of algorithm, params or salt makes all
        // three required, so the stored salt can never be paired with parameters from another
        // request.
        if (!string.IsNullOrWhiteSpace(request.KdfAlgorithm) || request.KdfParams is not null || !string.IsNullOrWhiteSpace(request.KdfSalt))
        {
            data[C.KdfAlgorithm] = RequireKdfAlgorithm(request.KdfAlgorithm);
            data[C.KdfParams] = RequireKdfParams(request.KdfParams);
            data[C.KdfSalt] = RequireBase64UrlValue(request.KdfSalt, D.KdfSalt, L.KdfSaltMinBytes, L.KdfSaltMaxBytes);
        }
        // The recovery-wrapped key and the wrapped private key are optional; when absent they are
        // left out of the update, so the stored values are kept rather than cleared.
        var recovery = AllowSymmetricBlob(request.RecoveryWrappedAccountKey, D.RecoveryWrappedAccountKey, L.BlobMaxBytes);
        if (recovery is not null) data[C.RecoveryWrappedAccountKey] = recovery;
        var privateKey = AllowSymmetricBlob(request.WrappedPrivateKey, D.WrappedPrivateKey, L.BlobMaxBytes);
        if (privateKey is not null) data[C.WrappedPrivateKey] = privateKey;

        var account = await FindAccount(userId) ?? throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_NOT_SET_UP);
        var current = account.GetInt(C.KeysRevision);
        // A mismatch answers with KEYS_REVISION_CONFLICT carrying the stored revision, so the
        // client can reload the keys and retry. Example: expected 3, stored 4 gives a conflict
        // with KeysRevision 4.
        if (current != expected) return KeysConflict(current);
        // The ceiling is checked before the increment so the stored counter cannot be pushed past
        // KeysRevisionCeiling.
        RequireHeadroom(current, L.KeysRevisionCeiling, D.KeysRevisionCeiling);
        data[C.KeysRevision] = current + 1;
        // The write is a compare-and-set on the revision that was read: with stored 3 the update
        // sets 4 only where KeysRevision is still 3, so a concurrent writer that already moved it
        // makes this one stale rather than overwriting it.
        var written = await _store.UpdateByConditions(Tables.Accounts, data, [Where(C.UserId, userId), Where(C.KeysRevision, current)]);
        // On a lost race the account is read again to report the winner's revision; if the account
        // has vanished in between, 0 is reported.
        if (written.Outcome == CaptainPasswordCasOutcome.StaleRecord)
            return KeysConflict((await FindAccount(userId))?.GetInt(C.KeysRevision) ?? 0);
        Require(written);
        return Done.OBROVIK_APP_CAPTAIN_PASSWORD_ACCOUNT_KEYS_UPDATED.GetAPIResult(await ReadAccount(userId));
    });

    /// <summary>
    /// The public key of the account registered under an email, for sealing a vault key to that user.
    /// Each caller has PublicKeyLookupsPerMinute lookups a minute.
    /// </summary>
    public Task<APIResult> GetPublicKey(object obj) => Handle<GetPublicKeyRequestModel>(obj, async request =>
    {
        var userId = await CurrentUserId();
        // The email is required before the rate limit is touched, so an empty request does not use
        // up one of the caller's lookups.
        if (string.IsNullOrWhiteSpace(request.Email)) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_REQUEST_DATA, D.Email);
        // The lookup is spent before the search, so lookups for unknown emails count against the
        // limit as well.
        if (!CaptainPasswordDirectory.TrySpendLookup(userId)) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_LIMIT_REACHED, D.RateLimited);
        var targetId = await _directory.FindUserIdByEmail(request.Email);
        // An empty Guid from the directory means no user has that email; a user who exists but has
        // no account here gets MEMBER_NOT_SET_UP instead, so the client can tell the two cases
        // apart.
        if (targetId == Guid.Empty) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_NOT_FOUND, D.Email);
        var account = await FindAccount(targetId) ?? throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_MEMBER_NOT_SET_UP, D.Email);
        return Done.OBROVIK_APP_CAPTAIN_PASSWORD_PUBLIC_KEY_LOADED.GetAPIResult(new PublicKeyResponseModel
        {
            UserId = targetId,
            PublicKey = account.GetString(C.PublicKey),
        });
    });

    /// <summary>
    /// Deletes the caller's account. Every shared vault the caller alone owns needs a disposition in
    /// TransferOrDelete: TRANSFER (to an active member, ToUserId) or DELETE. The personal vault and the
    /// vaults marked DELETE are purged; when a purge runs out of pages for this request the answer is
    /// VAULT_DELETE_IN_PROGRESS and the account stays until the request is repeated.
    /// </summary>
    public Task<APIResult> DeleteAccount(object obj) => Handle<DeleteAccountRequestModel>(obj, async request =>
    {
        var userId = await CurrentUserId();
        // Confirm has to match the word exactly and is checked before any database access.
        if (request.Confirm != DeleteConfirmation) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_REQUEST_DATA, nameof(request.Confirm));
        var dispositions = request.TransferOrDelete ?? [];
        // Two dispositions for the same vault are refused outright instead of letting the first
        // one silently win.
        RequireDistinct(dispositions.Select(d => d.VaultId).ToList());
        if (await FindAccount(userId) is null) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_NOT_SET_UP);

        var purge = new List<Guid>();
        var transfers = new List<Guid>();
        // This loop only decides and validates; no row is changed until every owned vault has an
        // acceptable disposition, so a refusal partway through leaves all data as it was.
        foreach (var membership in await _store.Find(Tables.VaultMembers, [Where(C.UserId, userId)]))
        {
            // Memberships where the caller is not an active owner are skipped here; they are
            // removed with the rest of the caller's memberships at the end.
            if (RankOf(membership) != CaptainPasswordRole.Owner || membership.GetString(C.Status) != CaptainPasswordMemberStatus.Active) continue;
            var vaultId = membership.GetGuid(C.VaultId) ?? Guid.Empty;
            var vault = await _store.GetById(Tables.Vaults, vaultId);
            if (vault is null) continue;
            if (vault.GetBool(C.IsPersonal)) { purge.Add(vaultId); continue; }
            // When another active owner remains, the vault needs no disposition, and the caller's
            // membership is simply dropped at the end.
            if (await CountActiveOwners(vaultId) > 1) continue;
            // An unresolved sole-owned shared vault is refused with LAST_OWNER, and the detail
            // carries that vault's id so the client knows which disposition is missing.
            var disposition = dispositions.FirstOrDefault(d => d.VaultId == vaultId)
                ?? throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_LAST_OWNER, vaultId.ToString());
            switch (disposition.Action)
            {
                case "DELETE":
                    purge.Add(vaultId);
                    break;
                case "TRANSFER":
                    // The heir must be named, must differ from the caller and must be an active
                    // member of that same vault; any other case ends as NOT_FOUND on the user id.
                    var heir = disposition.ToUserId is Guid to && to != userId ? await FindMember(vaultId, to) : null;
                    if (heir is null || heir.GetString(C.Status) != CaptainPasswordMemberStatus.Active)
                        throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_NOT_FOUND, D.UserId);
                    transfers.Add(heir.Id);
                    break;
                default:
                    throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_REQUEST_DATA, nameof(VaultDispositionModel.Action));
            }
        }

        // Transfers are applied before the purges. If a purge then stops partway, a repeated
        // request finds these vaults with two active owners and skips them instead of asking for
        // their disposition again.
        foreach (var heirId in transfers)
            Require(await _store.UpdateByConditions(Tables.VaultMembers, new() { [C.Role] = CaptainPasswordRoles.Owner }, [Where(C.Id, heirId)]));
        // PurgeVault returning false means the vault was only partly deleted within this request;
        // the account and its memberships are kept, and the id of the unfinished vault is returned
        // so the client can repeat the call.
        foreach (var vaultId in purge)
            if (!await PurgeVault(vaultId))
                return Done.OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_DELETE_IN_PROGRESS.GetAPIResult(new VaultWriteResponseModel { VaultId = vaultId });
        // Memberships are removed before the account row; the second delete runs only if the first
        // one succeeded.
        if (!await _store.DeleteByServerResolvedId(Tables.VaultMembers, C.UserId, userId)
            || !await _store.DeleteByServerResolvedId(Tables.Accounts, C.UserId, userId))
            throw StoreFault(null);
        return Done.OBROVIK_APP_CAPTAIN_PASSWORD_ACCOUNT_DELETED.GetAPIResult();
    });

    //migration

    /// <summary>The caller's rows of the legacy password collection, their Password still encrypted as stored.</summary>
    public Task<APIResult> GetLegacyPasswords(object obj) => Handle(async () =>
    {
        var userId = await CurrentUserId();
        var rows = await _store.Find(Tables.Passwords, [Where(C.CreatedBy, userId)]);
        // Rows are returned as stored: Password is passed through unchanged, and a missing Name
        // comes back as an empty string while the other fields can be null.
        return Done.OBROVIK_APP_CAPTAIN_PASSWORD_LEGACY_PASSWORDS_LOADED.GetAPIResult(rows.Select(row => new LegacyPasswordResponseModel
        {
            Id = row.Id,
            Name = row.GetString(nameof(LegacyPasswordResponseModel.Name)) ?? "",
            Url = row.GetString(nameof(LegacyPasswordResponseModel.Url)),
            Username = row.GetString(nameof(LegacyPasswordResponseModel.Username)),
            Password = row.GetString(nameof(LegacyPasswordResponseModel.Password)),
            Folder = row.GetString(nameof(LegacyPasswordResponseModel.Folder)),
            Note = row.GetString(nameof(LegacyPasswordResponseModel.Note)),
        }).ToList());
    });

    /// <summary>
    /// Deletes the legacy rows the client has moved into a vault (ids it does not own, or already
    /// deleted, are skipped, so a repeat is harmless). Once none are left the account's MigratedOn is set.
    /// </summary>
    public Task<APIResult> CompleteMigration(object obj) => Handle<CompleteMigrationRequestModel>(obj, async request =>
    {
        var userId = await CurrentUserId();
        var ids = request.MigratedIds ?? [];
        // The batch size is checked before the ids are compared or any row is read.
        if (ids.Count > L.MaxMigratedIds) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_LIMIT_REACHED, D.BatchTooLarge);
        RequireDistinct(ids);
        var account = await FindAccount(userId) ?? throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_NOT_SET_UP);
        // Ids are narrowed to rows the caller created, so ids that belong to someone else or no
        // longer exist drop out silently. An empty id list skips the query entirely, but the
        // delete, count and MigratedOn step still run.
        var owned = ids.Count == 0
            ? []
            : (await _store.Find(Tables.Passwords, [Where(C.CreatedBy, userId), Where(C.Id, ids, AttributeCondition.Includes)])).Select(row => row.Id).ToList();
        if (!await _store.DeleteByIds(Tables.Passwords, owned)) throw StoreFault(null);
        // The count is taken after the delete, so RemainingCount reflects this request's
        // deletions.
        var remaining = await _store.Count(Tables.Passwords, [Where(C.CreatedBy, userId)]);
        var migratedOn = account.GetDate(C.MigratedOn);
        // MigratedOn is written once, the first time nothing remains, and is never moved later.
        // Example: 5 legacy rows, 5 owned ids sent, remaining 0 and MigratedOn unset, so it is
        // stamped now; a later repeat returns the stored date.
        if (remaining == 0 && migratedOn is null)
        {
            migratedOn = DateTime.UtcNow;
            Require(await _store.UpdateByConditions(Tables.Accounts, new() { [C.MigratedOn] = migratedOn }, [Where(C.UserId, userId)]));
        }
        return Done.OBROVIK_APP_CAPTAIN_PASSWORD_MIGRATION_COMPLETED.GetAPIResult(new MigrationResponseModel
        {
            DeletedCount = owned.Count,
            RemainingCount = remaining,
            MigratedOn = migratedOn,
        });
    });

    //shared helpers

    /// <summary>Runs an operation that takes no request, turning exceptions into results.</summary>
    private static async Task<APIResult> Handle(Func<Task<APIResult>> body)
    {
        try
        {
            // A TalteRexException becomes its own result, and anything else becomes GENERIC with
            // the message, so no operation lets an exception escape to the host.
            return await body();
        }
        catch (TalteRexException ex)
        {
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>Binds the request; a missing or unreadable one is INVALID_REQUEST_DATA.</summary>
    private static Task<APIResult> Handle<TRequest>(object obj, Func<TRequest, Task<APIResult>> body) where TRequest : class =>
        Handle(() => body(obj.DeserializeSingleValue<TRequest>() ?? throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_INVALID_REQUEST_DATA)));

    private async Task<Guid> CurrentUserId()
    {
        // With no HTTP context an empty ClaimsPrincipal is sent, so the authentication provider
        // decides how an anonymous caller is answered.
        var result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Authentication().GetUserId,
            Data = new GetUserIdModel { User = _contextAccessor?.HttpContext?.User ?? new ClaimsPrincipal() },
        });
        // Only a successful result whose Data is a non-empty Guid counts as a user; every other
        // outcome is SESSION_NOT_FOUND.
        return result is { Success: true, Data: Guid id } && id != Guid.Empty
            ? id
            : throw new TalteRexException(ErrorCodes.Get().Authentication().SESSION_NOT_FOUND);
    }

    /// <summary>
    /// With no result to copy from, as after a plain false from a delete, the code falls back to
    /// DATABASE_ERROR with a generic message.
    /// </summary>
    private static TalteRexException StoreFault(APIResult? result) => new(new ErrorCode
    {
        Code = result?.ErrorCode ?? "DATABASE_ERROR",
        Message = result?.Message ?? "Database operation failed",
        AdditionalErrorInformation = result?.AdditionalErrorInformation,
        Type = "CaptainPassword",
    });

    /// <summary>
    /// An insert that did not happen is a store fault here; duplicate handling has to be done by
    /// the caller before this call, as SetupAccount does.
    /// </summary>
    private static void Require(CaptainPasswordInsertResult inserted)
    {
        if (!inserted.Inserted) throw StoreFault(inserted.Result);
    }

    /// <summary>A lost compare-and-set is left to the caller; only a fault throws.</summary>
    private static void Require(CaptainPasswordCasResult written)
    {
        if (written.Outcome == CaptainPasswordCasOutcome.Failed) throw StoreFault(written.Result);
    }

    /// <summary>
    /// The error result carries the conflict payload in Data, which lets the client see the current
    /// revision alongside the error code.
    /// </summary>
    private static APIResult Conflict(ErrorCode code, ConflictResponseModel conflict, string? detail = null)
    {
        var result = code.GetAPIResult(detail ?? "");
        result.Data = conflict;
        return result;
    }

    private static APIResult KeysConflict(int current) =>
        Conflict(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_KEYS_REVISION_CONFLICT, new ConflictResponseModel { KeysRevision = current });

    private Task<CaptainPasswordRecord?> FindAccount(Guid userId) =>
        _store.FindOne(Tables.Accounts, [Where(C.UserId, userId)]);

    private Task<CaptainPasswordRecord?> FindMember(Guid vaultId, Guid userId) =>
        _store.FindOne(Tables.VaultMembers, [Where(C.VaultId, vaultId), Where(C.UserId, userId)]);

    /// <summary>
    /// Only members that are both active and in the Owner role count, so an invited or inactive
    /// owner does not let the last active owner leave a vault.
    /// </summary>
    private async Task<long> CountActiveOwners(Guid vaultId) => await _store.Count(Tables.VaultMembers,
        [Where(C.VaultId, vaultId), Where(C.Role, CaptainPasswordRoles.Owner), Where(C.Status, CaptainPasswordMemberStatus.Active)]);

    /// <summary>
    /// The role text is parsed ignoring case; text that is missing or unrecognised becomes None.
    /// Role checks compare these values by the enum's declared order.
    /// </summary>
    private static CaptainPasswordRole RankOf(CaptainPasswordRecord member) =>
        Enum.TryParse<CaptainPasswordRole>(member.GetString(C.Role), true, out var role) ? role : CaptainPasswordRole.None;

    /// <summary>
    /// The vault and the caller's active membership of it, with at least the given role. A vault the
    /// caller is not an active member of, or one being deleted, is NOT_FOUND.
    /// </summary>
    private async Task<(CaptainPasswordRecord Vault, CaptainPasswordRecord Member)> RequireAccess(Guid vaultId, Guid userId, CaptainPasswordRole minimum, bool whileDeleting = false)
    {
        // The vault is read only for an active member, so a caller who is not a member, or not an
        // active one, gets the same NOT_FOUND as for a vault that does not exist and cannot tell
        // the two apart.
        RequireReference(vaultId);
        var member = await FindMember(vaultId, userId);
        var vault = member?.GetString(C.Status) == CaptainPasswordMemberStatus.Active ? await _store.GetById(Tables.Vaults, vaultId) : null;
        if (vault is null || (vault.GetBool(C.DeletePending) && !whileDeleting))
            throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_NOT_FOUND, D.VaultId);
        // The vault check runs first, so a caller without access never learns from a role error
        // that the vault exists.
        if (RankOf(member!) < minimum) throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_FORBIDDEN_ROLE, D.Role);
        return (vault, member!);
    }

    private async Task<AccountResponseModel> ReadAccount(Guid userId)
    {
        // The legacy count is filled in even without an account, so a client that has not set up
        // yet can still see how much is left to migrate.
        var account = await FindAccount(userId);
        var legacy = await _store.Count(Tables.Passwords, [Where(C.CreatedBy, userId)]);
        if (account is null) return new AccountResponseModel { IsSetUp = false, LegacyPasswordCount = legacy };
        return new AccountResponseModel
        {
            IsSetUp = true,
            KdfAlgorithm = account.GetString(C.KdfAlgorithm),
            KdfParams = account.GetOpaque(C.KdfParams),
            KdfSalt = account.GetString(C.KdfSalt),
            MasterWrappedAccountKey = account.GetString(C.MasterWrappedAccountKey),
            RecoveryWrappedAccountKey = account.GetString(C.RecoveryWrappedAccountKey),
            PublicKey = account.GetString(C.PublicKey),
            WrappedPrivateKey = account.GetString(C.WrappedPrivateKey),
            KeysRevision = account.GetInt(C.KeysRevision),
            MigratedOn = account.GetDate(C.MigratedOn),
            LegacyPasswordCount = legacy,
        };
    }

    /// <summary>
    /// The vault lease: taken by a compare-and-set on LockToken (free, or its lease run out), renewed
    /// by a watchdog while held, and released on dispose. Vault is read after the lock is taken.
    /// </summary>
    private sealed class VaultLease : IAsyncDisposable
    {
        /// <summary>
        /// The lease owns the watchdog task and its cancellation source; both are ended in
        /// DisposeAsync, so every lease must be disposed.
        /// </summary>
        private readonly CaptainPasswordStore _store;
        private readonly CancellationTokenSource _stop = new();
        private readonly Task _watchdog;

        private VaultLease(CaptainPasswordStore store, Guid vaultId, Guid token)
        {
            _store = store;
            VaultId = vaultId;
            Token = token;
            // Renewal starts as soon as the lease is constructed, which happens only after the
            // compare-and-set has given it the token.
            _watchdog = Task.Run(Renew);
        }

        public Guid VaultId { get; }
        public Guid Token { get; }
        public CaptainPasswordRecord Vault { get; private set; } = null!;

        /// <summary>The conditions of a vault write made under this lease.</summary>
        public List<DatabaseQuerySearchItem> Guard => [Where(C.Id, VaultId), Where(C.LockToken, Token)];

        public static async Task<VaultLease> Acquire(CaptainPasswordStore store, Guid vaultId, bool whileDeleting = false)
        {
            // Each attempt reads the vault again, so a vault deleted while waiting fails with
            // NOT_FOUND instead of spinning until the attempts run out.
            for (var attempt = 1; attempt <= CaptainPasswordLock.AcquireAttempts; attempt++)
            {
                var vault = await store.GetById(Tables.Vaults, vaultId) ?? throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_NOT_FOUND, D.VaultId);
                var holder = vault.GetGuid(C.LockToken);
                var lockedAt = vault.GetDate(C.LockedAt);
                // The lock is open when no token is set, when no time is recorded, or when the
                // last LockedAt is older than the lease.
                if (holder is null || lockedAt is null || DateTime.UtcNow - lockedAt.Value > CaptainPasswordLock.Lease)
                {
                    var token = Guid.NewGuid();
                    // The take is conditioned on the token seen in the read, including a null one,
                    // so two callers racing for the same free or expired lock cannot both win.
                    var taken = await store.UpdateByConditions(Tables.Vaults,
                        new() { [C.LockToken] = token, [C.LockedAt] = DateTime.UtcNow },
                        [Where(C.Id, vaultId), Where(C.LockToken, holder)]);
                    Require(taken);
                    if (taken.Applied)
                    {
                        var lease = new VaultLease(store, vaultId, token);
                        // The vault is read again under the lock so the caller works on the state
                        // after the previous holder's writes; if that read returns nothing, the
                        // pre-lock copy is used.
                        lease.Vault = await store.GetById(Tables.Vaults, vaultId) ?? vault;
                        // A vault marked DeletePending is released at once and reported as
                        // NOT_FOUND, unless the caller is the deletion itself.
                        if (!lease.Vault.GetBool(C.DeletePending) || whileDeleting) return lease;
                        await lease.DisposeAsync();
                        throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_NOT_FOUND, D.VaultId);
                    }
                }
                // The backoff ceiling doubles from 100 ms at attempt 1 up to 1600 ms from attempt
                // 5 on, capped at MaxBackoffMilliseconds. The delay is a random value from half
                // the ceiling up to the ceiling; at attempt 1 that is 50 to 100 ms.
                var ceiling = Math.Min(CaptainPasswordLock.MaxBackoffMilliseconds, 50 << Math.Min(attempt, 5));
                await Task.Delay(Random.Shared.Next(ceiling / 2, ceiling + 1));
            }
            // Running out of attempts is reported as REVISION_CONFLICT, with LockToken as the
            // detail.
            throw Fail(Errors.OBROVIK_APP_CAPTAIN_PASSWORD_REVISION_CONFLICT, C.LockToken);
        }

        private async Task Renew()
        {
            try
            {
                while (true)
                {
                    // Renewing every third of the lease keeps LockedAt fresh well before another
                    // caller could treat the lock as expired.
                    await Task.Delay(CaptainPasswordLock.Lease / 3, _stop.Token);
                    // The renewal is guarded by the token and its outcome is ignored; once the
                    // token has changed, the update matches nothing and the loop keeps going until
                    // it is cancelled.
                    await _store.UpdateByConditions(Tables.Vaults, new() { [C.LockedAt] = DateTime.UtcNow }, Guard);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        public async ValueTask DisposeAsync()
        {
            // The watchdog is stopped and awaited before the release, so no renewal can land after
            // LockToken has been cleared.
            _stop.Cancel();
            await _watchdog;
            for (var attempt = 1; attempt <= CaptainPasswordLock.ReleaseAttempts; attempt++)
            {
                // Only a store fault is retried; an applied release and a stale one, where the
                // token is no longer ours, both end the loop. If every attempt faults, the lock
                // stays until its lease runs out.
                var released = await _store.UpdateByConditions(Tables.Vaults, new() { [C.LockToken] = null, [C.LockedAt] = null }, Guard);
                if (released.Outcome != CaptainPasswordCasOutcome.Failed) break;
            }
            _stop.Dispose();
        }
    }
}
