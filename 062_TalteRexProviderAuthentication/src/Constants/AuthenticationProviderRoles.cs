namespace TalteRex.Provider.Authentication.Constants
{
	/// <summary>
	/// Standard role names, the Instance scope name and numeric levels.
	/// </summary>
	public static class AuthenticationProviderRoles
	{
		public const string AdminRoleName = "Admin";
		public const string UserRoleName = "User";
		public const string OrganizationAdminRoleName = "Organization Admin";
		public const string SystemAdministratorRoleName = "System Administrator";

		public const string InstanceScope = "Instance";
		public const int SystemAdministratorLevel = 5;

		/// <summary>
		/// StandardRoles pairs each role with a level and leaves out the System Administrator role,
		/// whose level is kept separately.
		/// </summary>
		public static readonly (string Name, int Level)[] StandardRoles =
		{
			(AdminRoleName, 10),
			(OrganizationAdminRoleName, 20),
			(UserRoleName, 50),
		};
	}
}
