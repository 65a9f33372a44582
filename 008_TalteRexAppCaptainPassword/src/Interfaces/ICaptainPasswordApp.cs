/*
 * Declares the operations of the password service. Every method takes an untyped object and
 * returns a Task of APIResult, so the shape of each request is decided only by the implementation.
 * Refusals are returned as results too, with Detail holding a field name or a code from
 * CaptainPasswordDetail.
 */
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Captain.Password.Interfaces;

public interface ICaptainPasswordApp
{
    //account keys
    Task<APIResult> GetAccount(object obj);            //account info + KDF params
    Task<APIResult> SetupAccount(object obj);          //register the account key
    /// <summary>
    /// KeysRevision is the counter capped by KeysRevisionCeiling.
    /// </summary>
    Task<APIResult> UpdateAccountKeys(object obj);     //keys-only change / personal rotation (OCC by KeysRevision)
    Task<APIResult> GetPublicKey(object obj);          //public key lookup; rate-limited
    Task<APIResult> DeleteAccount(object obj);

    //vaults
    Task<APIResult> ListVaults(object obj);
    Task<APIResult> CreateVault(object obj);
    Task<APIResult> UpdateVaultMeta(object obj);       //rename / organization
    Task<APIResult> DeleteVault(object obj);

    //sync
    Task<APIResult> Sync(object obj);

    //items
    Task<APIResult> PutItem(object obj);               //single upsert, create-or-update (OCC by Revision)
    /// <summary>
    /// The caps on these batches are MaxItemsPerPut and MaxMixedItemsPerPut.
    /// </summary>
    Task<APIResult> PutItems(object obj);              //batch: delete-only / upserts / mixed payloads
    Task<APIResult> DeleteItem(object obj);            //soft delete (OCC by Revision)

    //grants
    Task<APIResult> ListMembers(object obj);
    Task<APIResult> InviteMember(object obj);
    Task<APIResult> AcceptInvite(object obj);
    Task<APIResult> DeclineInvite(object obj);
    Task<APIResult> UpdateMemberRole(object obj);
    /// <summary>
    /// When the last owner tries to leave, the refusal carries USE_LEAVE_VAULT.
    /// </summary>
    Task<APIResult> LeaveVault(object obj);
    Task<APIResult> RemoveMemberAndRotate(object obj); //remove + rewrite sealed keys + items

    //migration
    Task<APIResult> GetLegacyPasswords(object obj);
    Task<APIResult> CompleteMigration(object obj);     //mark the vault migrated
}
