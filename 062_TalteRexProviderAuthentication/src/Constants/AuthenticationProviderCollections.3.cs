/*
 * String names for the stored authentication collections: users, roles, user-role links, tokens
 * and profiles.
 */
namespace TalteRex.Provider.Authentication.Constants
{
  public class AuthenticationProviderCollections
  {
    public const string Users = "OBROVIK_PROVIDER_AUTHENTICATION_USERS";
    public const string Roles = "OBROVIK_PROVIDER_AUTHENTICATION_ROLES";
    public const string UserRoles = "OBROVIK_PROVIDER_AUTHENTICATION_USER_ROLES";
    public const string UserTokens = "OBROVIK_PROVIDER_AUTHENTICATION_USER_TOKENS";
    public const string UserProfiles = "OBROVIK_PROVIDER_AUTHENTICATION_USER_PROFILES";
    /// <summary>
    /// Unlike the other keys, this one uses the database prefix rather than the authentication
    /// prefix.
    /// </summary>
    public const string Settings = "OBROVIK_PROVIDER_DATABASE_SETTINGS";
  }
}
