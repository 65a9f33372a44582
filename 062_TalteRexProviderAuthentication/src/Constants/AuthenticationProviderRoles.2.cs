/*
 * Names the two built-in roles as compile-time string constants.
 */
namespace TalteRex.Provider.Authentication.Constants;

public static class AuthenticationProviderRoles
{
    public const string AdminRoleName = "Admin";
    public const string UserRoleName = "User";
}
