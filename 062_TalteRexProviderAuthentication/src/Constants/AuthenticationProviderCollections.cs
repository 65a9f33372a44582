/*
 * Names of the stored collections that hold the provider's users, roles, tokens, profiles,
 * identities and organization data. Code that reads or writes these records must use the same
 * strings, or it will work on a different collection.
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
		public const string UserIdentities = "OBROVIK_PROVIDER_AUTHENTICATION_USER_IDENTITIES";
		public const string Organizations = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATIONS";
		public const string OrganizationMembers = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_MEMBERS";
		public const string OrganizationInvitations = "OBROVIK_PROVIDER_AUTHENTICATION_ORGANIZATION_INVITATIONS";
	}
}
