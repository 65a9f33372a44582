/*
 * Names the action each password-service operation is routed under, one field per method of
 * ICaptainPasswordApp, in the form OBROVIK_APP_CAPTAIN_PASSWORD_<OPERATION>.
 */
namespace TalteRex.App.Captain.Password.Extensions;

/// <summary>
/// Fields are public, non-readonly instance strings: callers read them through an instance, a new
/// instance always starts with the text shown, and reassigning a field on one instance leaves other
/// instances unchanged.
/// </summary>
public class CaptainPasswordAppActions
{
  public string GetAccount = "OBROVIK_APP_CAPTAIN_PASSWORD_GET_ACCOUNT";
  public string SetupAccount = "OBROVIK_APP_CAPTAIN_PASSWORD_SETUP_ACCOUNT";
  public string UpdateAccountKeys = "OBROVIK_APP_CAPTAIN_PASSWORD_UPDATE_ACCOUNT_KEYS";
  public string GetPublicKey = "OBROVIK_APP_CAPTAIN_PASSWORD_GET_PUBLIC_KEY";
  public string DeleteAccount = "OBROVIK_APP_CAPTAIN_PASSWORD_DELETE_ACCOUNT";
  public string ListVaults = "OBROVIK_APP_CAPTAIN_PASSWORD_LIST_VAULTS";
  public string CreateVault = "OBROVIK_APP_CAPTAIN_PASSWORD_CREATE_VAULT";
  public string UpdateVaultMeta = "OBROVIK_APP_CAPTAIN_PASSWORD_UPDATE_VAULT_META";
  public string DeleteVault = "OBROVIK_APP_CAPTAIN_PASSWORD_DELETE_VAULT";
  public string Sync = "OBROVIK_APP_CAPTAIN_PASSWORD_SYNC";
  public string PutItem = "OBROVIK_APP_CAPTAIN_PASSWORD_PUT_ITEM";
  /// <summary>
  /// PutItem and PutItems are distinct action names, so a handler registered under one does not
  /// receive requests sent under the other.
  /// </summary>
  public string PutItems = "OBROVIK_APP_CAPTAIN_PASSWORD_PUT_ITEMS";
  public string DeleteItem = "OBROVIK_APP_CAPTAIN_PASSWORD_DELETE_ITEM";
  public string ListMembers = "OBROVIK_APP_CAPTAIN_PASSWORD_LIST_MEMBERS";
  public string InviteMember = "OBROVIK_APP_CAPTAIN_PASSWORD_INVITE_MEMBER";
  public string AcceptInvite = "OBROVIK_APP_CAPTAIN_PASSWORD_ACCEPT_INVITE";
  public string DeclineInvite = "OBROVIK_APP_CAPTAIN_PASSWORD_DECLINE_INVITE";
  public string UpdateMemberRole = "OBROVIK_APP_CAPTAIN_PASSWORD_UPDATE_MEMBER_ROLE";
  public string LeaveVault = "OBROVIK_APP_CAPTAIN_PASSWORD_LEAVE_VAULT";
  /// <summary>
  /// One action name covers both removing a member and rotating; the list has no separate rotate
  /// action, so that step is routed through this value.
  /// </summary>
  public string RemoveMemberAndRotate = "OBROVIK_APP_CAPTAIN_PASSWORD_REMOVE_MEMBER_AND_ROTATE";
  public string GetLegacyPasswords = "OBROVIK_APP_CAPTAIN_PASSWORD_GET_LEGACY_PASSWORDS";
  public string CompleteMigration = "OBROVIK_APP_CAPTAIN_PASSWORD_COMPLETE_MIGRATION";
}
