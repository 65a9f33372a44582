/*
 * Gathers the shared constants for the password service: stored column names, size and count
 * limits with hard ceilings, lock lease and retry timing, role and member-status strings, accepted
 * KDF names, and the strings placed in a result's Detail. Every member is const or static
 * readonly, so callers read these values directly. A const is copied into each assembly that uses
 * it, so changing a string here also changes the stored names or the codes that clients compare
 * against.
 */
using System;

namespace TalteRex.App.Captain.Password.Constants;

/// <summary>
/// Each value spells its own identifier; names like Meta, Data and Revision appear once even though
/// several tables use them, so one constant serves every table with that column.
/// </summary>
public class CaptainPasswordColumns
{
    public const string Id = "Id";
    public const string CreatedBy = "CreatedBy";

    //Account keys (CaptainPasswordUserAccountKey)
    public const string UserId = "UserId";
    public const string KdfAlgorithm = "KdfAlgorithm";
    public const string KdfParams = "KdfParams";
    public const string KdfSalt = "KdfSalt";
    public const string MasterWrappedAccountKey = "MasterWrappedAccountKey";
    public const string RecoveryWrappedAccountKey = "RecoveryWrappedAccountKey";
    public const string PublicKey = "PublicKey";
    public const string WrappedPrivateKey = "WrappedPrivateKey";
    public const string KeysRevision = "KeysRevision";
    public const string MigratedOn = "MigratedOn";

    //Vault (CaptainPasswordVault)
    public const string IsPersonal = "IsPersonal";
    public const string Organization = "Organization";

    //Item / Vault opaque payload (CaptainPasswordItem.Data, CaptainPasswordVault.Meta)
    public const string Meta = "Meta";

    //Versioning (CaptainPasswordItem, CaptainPasswordVault)
    public const string KeyVersion = "KeyVersion";
    public const string Revision = "Revision";
    public const string MetaRevision = "MetaRevision";
    public const string RotationPending = "RotationPending";
    public const string DeletePending = "DeletePending";

    //Vault-wide lock (CaptainPasswordVault)
    public const string LockToken = "LockToken";
    public const string LockedAt = "LockedAt";

    //Grant (CaptainPasswordMember)
    public const string VaultId = "VaultId";
    public const string Role = "Role";
    public const string Status = "Status";
    public const string SealedVaultKey = "SealedVaultKey";
    public const string InvitedBy = "InvitedBy";

    //Item (CaptainPasswordItem)
    public const string ItemKey = "ItemKey";
    public const string Data = "Data";
    public const string IsDeleted = "IsDeleted";
    public const string DeletedAtRevision = "DeletedAtRevision";
}

public class CaptainPasswordLimits
{
    /// <summary>
    /// Counts UTF-8 bytes, not characters: 21,846 three-byte characters make 65,538 bytes, just
    /// over 65,536 (64 × 1024).
    /// </summary>
    public const int DataMaxBytes = 65536;          //64 KiB on Item.Data / VaultMeta UTF-8 bytes
    public const int BlobMaxBytes = 4096;           //per blob in WrappedPrivateKey / SealedVaultKey
    public const int MaxItemsPerVault = 10000;
    public const int MaxVaultsPerUser = 50;
    public const int MaxMembersPerVault = 50;
    public const int MaxItemsPerPut = 500;
    /// <summary>
    /// A batch mixing deletes and upserts gets a tenth of the single-kind cap: 50 against
    /// MaxItemsPerPut of 500.
    /// </summary>
    public const int MaxMixedItemsPerPut = 50;      //mixed delete+upsert batch cap
    public const int MaxItemsPerRotation = 500;
    public const int MaxMigratedIds = 1000;         //complete-migration idempotency window cap
    /// <summary>
    /// The default page is half of MaxSyncPageSize, 500 against 1,000.
    /// </summary>
    public const int DefaultSyncPageSize = 500;
    public const int MaxSyncPageSize = 1000;
    public const int MaxKdfParamsMembers = 20;
    /// <summary>
    /// Together with KdfSaltMaxBytes, this bounds the salt length at 16 to 64 bytes.
    /// </summary>
    public const int KdfSaltMinBytes = 16;
    public const int KdfSaltMaxBytes = 64;
    /// <summary>
    /// A fixed size rather than a maximum, unlike BlobMaxBytes.
    /// </summary>
    public const int PublicKeyBytes = 32;
    //Vault delete: items physically drained per transaction
    public const int VaultDeletePageSize = 200;
    //Vault delete: circuit-breaker bound for one request (pages actually drained)
    public const int VaultDeleteMaxPages = 60;
    //Per-caller rate limit on account/public-key lookups (returns a target
    //account's public key)
    public const int PublicKeyLookupsPerMinute = 30;
    //Hard ceilings: surface as typed REVISION_CEILING /
    //KEY_VERSION_CEILING / KEYS_REVISION_CEILING refusals
    public const int RevisionCeiling = 2100000000;        //Item.Revision / Vault.Revision / Vault.MetaRevision
    /// <summary>
    /// The margin to int.MaxValue here is 147,483,647.
    /// </summary>
    public const int KeyVersionCeiling = 2000000000;      //Item.KeyVersion / every +1
    public const int KeysRevisionCeiling = 2000000000;    //UserAccountKey.KeysRevision (full rotation / initial setup)
}

public class CaptainPasswordLock
{
    public static readonly TimeSpan Lease = TimeSpan.FromSeconds(60);   //watchdog-renewed; never expires mid-operation
    public const int AcquireAttempts = 30;                              //bounded retry within one request
    public const int ReleaseAttempts = 3;                               //deterministic release
    /// <summary>
    /// At most 30 × 1,200 ms = 36 s of backoff if every attempt waited the full maximum, which is
    /// still inside the 60 s Lease.
    /// </summary>
    public const int MaxBackoffMilliseconds = 1200;
}

public class CaptainPasswordRoles
{
    /// <summary>
    /// These upper-case strings name the same roles that CaptainPasswordRole ranks numerically.
    /// </summary>
    public const string Owner = "OWNER";
    public const string Editor = "EDITOR";
    public const string Viewer = "VIEWER";
}

public class CaptainPasswordMemberStatus
{
    /// <summary>
    /// A member's status is either one of these two values.
    /// </summary>
    public const string Pending = "PENDING";
    public const string Active = "ACTIVE";
}

public class CaptainPasswordKdfAlgorithms
{
    public const string Argon2id = "argon2id";       //the KDF this client can run today

    /// <summary>
    /// Argon2id is the only entry with its own constant; the other two appear only as literals in
    /// this array.
    /// </summary>
    public static readonly string[] Allowed = new[] { Argon2id, "scrypt", "pbkdf2-sha256" };
}

public class CaptainPasswordDetail
{
    public const string Data = "Data";
    public const string Meta = "Meta";
    public const string ItemKey = "ItemKey";         //on the vault-key-wrapped item key
    public const string SealedVaultKey = "SealedVaultKey";
    public const string KdfParams = "KdfParams";
    public const string KdfSalt = "KdfSalt";
    public const string KdfAlgorithm = "KdfAlgorithm";
    public const string MasterWrappedAccountKey = "MasterWrappedAccountKey";
    public const string RecoveryWrappedAccountKey = "RecoveryWrappedAccountKey";
    public const string PublicKey = "PublicKey";
    public const string WrappedPrivateKey = "WrappedPrivateKey";
    public const string Id = "Id";                   //dummy-id reject (request payload)
    public const string VaultId = "VaultId";
    public const string UserId = "UserId";
    public const string Role = "Role";
    public const string KeyVersion = "KeyVersion";
    public const string Email = "Email";             //invite request

    //Named collections
    public const string Items = "Items";             //batch / sync / migration readback
    public const string Members = "Members";

    //Stable error codes returned as APIResult.Detail
    public const string RevisionCeiling = "REVISION_CEILING";
    public const string KeyVersionCeiling = "KEY_VERSION_CEILING";
    public const string KeysRevisionCeiling = "KEYS_REVISION_CEILING";
    public const string RateLimited = "RATE_LIMITED";
    /// <summary>
    /// Each of these codes pairs with a limit in CaptainPasswordLimits.
    /// </summary>
    public const string ItemsPerVault = "ITEMS_PER_VAULT";
    public const string VaultsPerUser = "VAULTS_PER_USER";
    public const string MembersPerVault = "MEMBERS_PER_VAULT";
    public const string BatchTooLarge = "BATCH_TOO_LARGE";
    public const string DuplicateId = "DUPLICATE_ID";           //single-item POST of an existing server Id
    public const string UseLeaveVault = "USE_LEAVE_VAULT";     //last-owner leave refusal (clients offer 'leave and delete the vault')
}
