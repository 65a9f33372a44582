/*
 * Exposes one fixed role identifier as a compile-time string constant.
 */
namespace TalteRex.Provider.Authentication.Constants;

public static class AuthenticationProviderRoles
{
    /// <summary>
    /// Const values are copied into calling assemblies, so changing this requires recompiling them.
    /// </summary>
    public const string DefaultUserRoleId = "9c9b3f06-9b0e-4065-898f-3ae4c0b32b1a";
}
