/*
 * Keeps the storage collection names as string constants, usable wherever a constant expression is
 * required; all five are distinct and share the same prefix.
 */
namespace TalteRex.App.Captain.Password.Constants;

public class CaptainPasswordAppCollections
{
  public const string Passwords = "OBROVIK_APP_CAPTAIN_PASSWORD_PASSWORDS";
  public const string Accounts = "OBROVIK_APP_CAPTAIN_PASSWORD_ACCOUNTS";
  public const string Vaults = "OBROVIK_APP_CAPTAIN_PASSWORD_VAULTS";
  public const string VaultMembers = "OBROVIK_APP_CAPTAIN_PASSWORD_VAULT_MEMBERS";
  public const string Items = "OBROVIK_APP_CAPTAIN_PASSWORD_ITEMS";
}
