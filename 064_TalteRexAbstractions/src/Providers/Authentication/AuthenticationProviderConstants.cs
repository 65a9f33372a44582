/*
 * Setting keys for the authentication provider, each a fixed text with the same prefix. Because
 * they are const, the values are copied into calling code at compile time, so changing one means
 * rebuilding those callers.
 */
namespace TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Core;

public class AuthenticationProviderConstants
{
  public const string DisableSignup = $"OBROVIK_PROVIDER_AUTHENTICATION_DISABLE_SIGNUP";
  public const string UseExternal = $"OBROVIK_PROVIDER_AUTHENTICATION_USE_EXTERNAL";
  public const string UseExternalUrl = $"OBROVIK_PROVIDER_AUTHENTICATION_USE_EXTERNAL_URL";
  public const string EmailVerification = $"OBROVIK_PROVIDER_AUTHENTICATION_EMAIL_VERIFICATION";
  public const string DefaultRoleOnSignup = $"OBROVIK_PROVIDER_AUTHENTICATION_DEFAULT_ROLE_SIGNUP";
}
