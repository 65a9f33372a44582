/*
 * Defines this app's success descriptors as readonly instance fields of one class, in the same
 * shape as the error descriptors: Code and Message both equal the field name, and Type is always
 * "CaptainPassword". The fields run in groups by name, covering account, vaults, sync, items,
 * members and invites, key rotation, and then legacy passwords and migration. Callers reach them
 * through the CaptainPasswordApp() extension on SuccessCodes, which returns a new instance per
 * call, so all twenty-six SuccessCode objects are rebuilt each time.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Captain.Password.Extensions;

/// <summary>
/// Has no constructor logic; every field is initialised inline, so creating an instance builds all
/// twenty-six descriptors at once.
/// </summary>
public class CaptainPasswordAppSuccessCodes
{
  /// <summary>
  /// Account group starts here. As in every entry, Code and Message are kept equal to the field
  /// name so the name and text stay in step.
  /// </summary>
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_ACCOUNT_LOADED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_ACCOUNT_LOADED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_ACCOUNT_LOADED",
    Type = "CaptainPassword",
  };
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_ACCOUNT_SET_UP = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_ACCOUNT_SET_UP",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_ACCOUNT_SET_UP",
    Type = "CaptainPassword",
  };
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_ACCOUNT_KEYS_UPDATED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_ACCOUNT_KEYS_UPDATED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_ACCOUNT_KEYS_UPDATED",
    Type = "CaptainPassword",
  };
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_PUBLIC_KEY_LOADED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_PUBLIC_KEY_LOADED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_PUBLIC_KEY_LOADED",
    Type = "CaptainPassword",
  };
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_ACCOUNT_DELETED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_ACCOUNT_DELETED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_ACCOUNT_DELETED",
    Type = "CaptainPassword",
  };
  /// <summary>
  /// Vault group. VAULT_DELETE_IN_PROGRESS sits beside VAULT_DELETED as a separate success code
  /// rather than an error.
  /// </summary>
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_VAULTS_LOADED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_VAULTS_LOADED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_VAULTS_LOADED",
    Type = "CaptainPassword",
  };
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_CREATED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_CREATED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_CREATED",
    Type = "CaptainPassword",
  };
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_UPDATED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_UPDATED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_UPDATED",
    Type = "CaptainPassword",
  };
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_DELETED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_DELETED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_DELETED",
    Type = "CaptainPassword",
  };
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_DELETE_IN_PROGRESS = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_DELETE_IN_PROGRESS",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_DELETE_IN_PROGRESS",
    Type = "CaptainPassword",
  };
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_SYNC_LOADED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_SYNC_LOADED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_SYNC_LOADED",
    Type = "CaptainPassword",
  };
  /// <summary>
  /// Item group. The singular ITEM_SAVED and the plural ITEMS_SAVED are distinct codes, and
  /// ITEMS_PARTIALLY_APPLIED is defined here among the success codes rather than in the error
  /// class.
  /// </summary>
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_ITEM_SAVED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_ITEM_SAVED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_ITEM_SAVED",
    Type = "CaptainPassword",
  };
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_ITEMS_SAVED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_ITEMS_SAVED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_ITEMS_SAVED",
    Type = "CaptainPassword",
  };
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_ITEMS_PARTIALLY_APPLIED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_ITEMS_PARTIALLY_APPLIED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_ITEMS_PARTIALLY_APPLIED",
    Type = "CaptainPassword",
  };
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_ITEM_DELETED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_ITEM_DELETED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_ITEM_DELETED",
    Type = "CaptainPassword",
  };
  /// <summary>
  /// Member and invite group, ending with VAULT_LEFT and MEMBER_REMOVED.
  /// </summary>
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_MEMBERS_LOADED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_MEMBERS_LOADED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_MEMBERS_LOADED",
    Type = "CaptainPassword",
  };
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_MEMBER_INVITED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_MEMBER_INVITED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_MEMBER_INVITED",
    Type = "CaptainPassword",
  };
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_INVITE_ACCEPTED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_INVITE_ACCEPTED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_INVITE_ACCEPTED",
    Type = "CaptainPassword",
  };
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_INVITE_DECLINED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_INVITE_DECLINED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_INVITE_DECLINED",
    Type = "CaptainPassword",
  };
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_MEMBER_ROLE_UPDATED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_MEMBER_ROLE_UPDATED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_MEMBER_ROLE_UPDATED",
    Type = "CaptainPassword",
  };
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_LEFT = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_LEFT",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_LEFT",
    Type = "CaptainPassword",
  };
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_MEMBER_REMOVED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_MEMBER_REMOVED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_MEMBER_REMOVED",
    Type = "CaptainPassword",
  };
  /// <summary>
  /// Key rotation group. ROTATION_IN_PROGRESS, like VAULT_DELETE_IN_PROGRESS, is kept among the
  /// success codes.
  /// </summary>
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_KEY_ROTATED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_KEY_ROTATED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_KEY_ROTATED",
    Type = "CaptainPassword",
  };
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_ROTATION_IN_PROGRESS = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_ROTATION_IN_PROGRESS",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_ROTATION_IN_PROGRESS",
    Type = "CaptainPassword",
  };
  /// <summary>
  /// Legacy group closes the class. A new descriptor goes after it with the same three settings.
  /// </summary>
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_LEGACY_PASSWORDS_LOADED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_LEGACY_PASSWORDS_LOADED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_LEGACY_PASSWORDS_LOADED",
    Type = "CaptainPassword",
  };
  public readonly SuccessCode OBROVIK_APP_CAPTAIN_PASSWORD_MIGRATION_COMPLETED = new()
  {
    Code = "OBROVIK_APP_CAPTAIN_PASSWORD_MIGRATION_COMPLETED",
    Message = "OBROVIK_APP_CAPTAIN_PASSWORD_MIGRATION_COMPLETED",
    Type = "CaptainPassword",
  };
}

/// <summary>
/// Static holder for the one extension method exposing the success descriptors.
/// </summary>
public static class CaptainPasswordAppSuccessCodeExtension
{
  /// <summary>
  /// The SuccessCodes receiver is discarded and a fresh CaptainPasswordAppSuccessCodes is returned
  /// on each call, so callers that need descriptors repeatedly can hold on to a single instance
  /// instead of calling again.
  /// </summary>
  public static CaptainPasswordAppSuccessCodes CaptainPasswordApp(this SuccessCodes _)
  {
    return new CaptainPasswordAppSuccessCodes();
  }
}
