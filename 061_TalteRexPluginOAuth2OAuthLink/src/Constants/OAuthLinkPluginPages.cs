/*
 * Relative paths of the extension's sign-in, sign-up and consent pages.
 */
namespace TalteRex.Plugin.OAuth2.OAuthLink.Constants;

public class OAuthLinkPluginPages
{
    public const string Login = "/oauth/login";
    public const string SignUp = "/oauth/signup";
    public const string Consent = "/oauth/consent";
}
