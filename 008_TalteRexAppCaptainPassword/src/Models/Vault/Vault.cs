/*
 * Request and response shapes bound from JSON for account setup and key changes, sync, item
 * writes, membership, key rotation and vault management. Encrypted fields travel as strings for
 * the blob checks in `CaptainPasswordValidation`. Ids a client creates are strings, suited to
 * `RequireClientId`, while references to existing records are Guids. Non-nullable ints default to
 * 0 when omitted, and nullable ones keep absence distinct from 0.
 */
using System;
using System.Collections.Generic;

namespace TalteRex.App.Captain.Password.Models.Vault;

public class SetupAccountRequestModel {
    public string KdfAlgorithm { get; set; }
    // Accepted as an opaque object (the KDF parameters travel in the clear).
    public object KdfParams { get; set; }
    public string KdfSalt { get; set; }
    public string MasterWrappedAccountKey { get; set; }
    public string RecoveryWrappedAccountKey { get; set; }
    public string PublicKey { get; set; }
    public string WrappedPrivateKey { get; set; }
    // Optional first vault registered together with the account setup.
    public string VaultId { get; set; }
    public string Meta { get; set; }
    public string SealedVaultKey { get; set; }
    /// <summary>
    /// Nullable, so an omitted version stays distinct from 0, which `RequireKeyVersion` rejects.
    /// </summary>
    public int? KeyVersion { get; set; }
}

public class UpdateAccountKeysRequestModel {
    /// <summary>
    /// Defaults to 0 when omitted, which `RequireExpectedRevision` accepts.
    /// </summary>
    public int ExpectedKeysRevision { get; set; }
    public string KdfAlgorithm { get; set; }
    public object KdfParams { get; set; }
    public string KdfSalt { get; set; }
    public string MasterWrappedAccountKey { get; set; }
    public string RecoveryWrappedAccountKey { get; set; }
    public string WrappedPrivateKey { get; set; }
}

public class GetPublicKeyRequestModel {
    public string Email { get; set; }
}

public class DeleteAccountRequestModel {
    public string Confirm { get; set; }
    // One disposition per owned vault.
    public List<VaultDispositionModel> TransferOrDelete { get; set; }
}

public class VaultDispositionModel {
    public Guid VaultId { get; set; }
    public string Action { get; set; }
    /// <summary>
    /// Nullable, since not every disposition names a receiving user.
    /// </summary>
    public Guid? ToUserId { get; set; }
}

public class SyncVaultCursorModel {
    public Guid VaultId { get; set; }
    public int SinceRevision { get; set; }
}

/// <summary>
/// Carries both a single-vault cursor (`VaultId`, `SinceRevision`, `Limit`) and a list of per-vault
/// cursors with `MaxItems`.
/// </summary>
public class SyncRequestModel {
    public Guid? VaultId { get; set; }
    public int SinceRevision { get; set; }
    public int? Limit { get; set; }
    public List<SyncVaultCursorModel> Vaults { get; set; }
    public int? MaxItems { get; set; }
}

/// <summary>
/// Inherits every entry field and adds the vault, so a single write and a batch write share one
/// entry shape.
/// </summary>
public class PutItemRequestModel : PutItemEntryModel {
    public Guid VaultId { get; set; }
}

public class PutItemsRequestModel {
    public Guid VaultId { get; set; }
    public List<PutItemEntryModel> Items { get; set; }
}

public class PutItemEntryModel {
    public string Id { get; set; }
    public string ItemKey { get; set; }
    /// <summary>
    /// Not nullable, so an omitted value binds as 0 and fails `RequireKeyVersion`.
    /// </summary>
    public int KeyVersion { get; set; }
    public string Data { get; set; }
    public int ExpectedRevision { get; set; }
}

public class DeleteItemRequestModel {
    public Guid VaultId { get; set; }
    public Guid Id { get; set; }
    public int ExpectedRevision { get; set; }
}

public class CompleteMigrationRequestModel {
    public List<Guid> MigratedIds { get; set; }
}

public class InviteMemberRequestModel {
    public Guid VaultId { get; set; }
    public Guid UserId { get; set; }
    // OWNER, EDITOR or VIEWER.
    public string Role { get; set; }
    public string SealedVaultKey { get; set; }
    public int KeyVersion { get; set; }
}

public class UpdateMemberRoleRequestModel {
    public Guid VaultId { get; set; }
    public Guid UserId { get; set; }
    public string Role { get; set; }
}

public class RotateMemberKeyModel {
    public Guid UserId { get; set; }
    public string SealedVaultKey { get; set; }
}

public class RotateItemKeyModel {
    /// <summary>
    /// A string like `PutItemEntryModel.Id`.
    /// </summary>
    public string Id { get; set; }
    public string ItemKey { get; set; }
    public int ExpectedRevision { get; set; }
}

public class RemoveMemberAndRotateRequestModel {
    public Guid VaultId { get; set; }
    /// <summary>
    /// Nullable, so a rotation request need not name a member.
    /// </summary>
    public Guid? UserId { get; set; }
    public int NewKeyVersion { get; set; }
    public int? ExpectedRevision { get; set; }
    public string Meta { get; set; }
    public bool IsFinalBatch { get; set; }
    /// <summary>
    /// `Members` and `Items` are per-request lists; `IsFinalBatch` marks the last request of the
    /// sequence.
    /// </summary>
    public List<RotateMemberKeyModel> Members { get; set; }
    public List<RotateItemKeyModel> Items { get; set; }
}

public class CreateVaultRequestModel {
    public string Id { get; set; }
    public string Meta { get; set; }
    public string SealedVaultKey { get; set; }
    /// <summary>
    /// Defaults to 1, so a request that omits it still passes `RequireKeyVersion`.
    /// </summary>
    public int KeyVersion { get; set; } = 1;
}

public class UpdateVaultMetaRequestModel {
    public Guid VaultId { get; set; }
    public string Meta { get; set; }
    /// <summary>
    /// Nullable, so a meta update can leave the key version unstated.
    /// </summary>
    public int? KeyVersion { get; set; }
    public int ExpectedRevision { get; set; }
}

public class DeleteVaultRequestModel {
    public Guid VaultId { get; set; }
    public string Confirm { get; set; }
}

public class VaultReferenceRequestModel {
    public Guid VaultId { get; set; }
}

public class AccountResponseModel {
    public bool IsSetUp { get; set; }
    public string KdfAlgorithm { get; set; }
    /// <summary>
    /// An opaque object, shaped by whatever the record reader returned for the stored parameters.
    /// </summary>
    public object KdfParams { get; set; }
    public string KdfSalt { get; set; }
    public string MasterWrappedAccountKey { get; set; }
    public string RecoveryWrappedAccountKey { get; set; }
    public string PublicKey { get; set; }
    public string WrappedPrivateKey { get; set; }
    public int KeysRevision { get; set; }
    /// <summary>
    /// Null when the field is absent.
    /// </summary>
    public DateTime? MigratedOn { get; set; }
    public long LegacyPasswordCount { get; set; }
}

public class PublicKeyResponseModel {
    public Guid UserId { get; set; }
    public string PublicKey { get; set; }
}
