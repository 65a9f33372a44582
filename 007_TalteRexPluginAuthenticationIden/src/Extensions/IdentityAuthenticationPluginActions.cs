/*
 * The identity plugin's action names, reached through Actions.Get().Plugin().IdentityAuthentication().
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Authentication.Identity.Extensions;

public class IdentityAuthenticationPluginActions
{
    /// <summary>
    /// An ordinary instance field, not readonly, holding the action name behind the plugin's
    /// prefix.
    /// </summary>
    public string PurgeUserAccount = "OBROVIK_PLUGIN_AUTHENTICATION_IDENTITY_PURGE_USER_ACCOUNT";
}

public static class IdentityAuthenticationPluginActionsExtension
{
    /// <summary>
    /// Builds a new instance on each call and does not read the PluginActions argument.
    /// </summary>
    public static IdentityAuthenticationPluginActions IdentityAuthentication(this PluginActions ev)
    {
        return new IdentityAuthenticationPluginActions();
    }
}
