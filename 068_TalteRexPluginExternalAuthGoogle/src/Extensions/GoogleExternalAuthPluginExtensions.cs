/*
 * Adds a GoogleExternalAuth() call to PluginActions that returns a new
 * GoogleExternalAuthPluginActions. That class has no members, so the call chain compiles but
 * offers nothing further to call yet.
 */
using System.Net.NetworkInformation;
using TalteRex.Abstractions.Core;
using static TalteRex.Plugin.External.Auth.Google.Extensions.GoogleExternalAuthPluginErrorCodeExtension;
using static TalteRex.Plugin.External.Auth.Google.Extensions.GoogleExternalAuthPluginOBROVIKConfigurationExtension;
using static TalteRex.Plugin.External.Auth.Google.Extensions.GoogleExternalAuthPluginSuccessCodeExtension;

namespace TalteRex.Plugin.External.Auth.Google.Extensions
{
    public class GoogleExternalAuthPluginActions
    {

    }

    public static class GoogleExternalAuthPluginActionsExtension
    {
        /// <summary>
        /// The receiver is never read, and each call allocates a fresh instance.
        /// </summary>
        public static GoogleExternalAuthPluginActions GoogleExternalAuth(this PluginActions _)
        {
            return new GoogleExternalAuthPluginActions();
        }
    }
}
