/*
 * Holds the HES endpoint paths, config keys and local limits; the extension returns a new instance
 * with these defaults on every call and ignores its argument, so changing a field on one instance
 * affects no other caller.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Email.Dorravel.Extensions
{
    public class DorravelEmailPluginOBROVIKConfiguration
    {
        // Config keys for the sender identity defaults saved by
        // SaveConfiguration, plus the HES paths and local limits.
        public string FromName = "OBROVIK_PLUGIN_EMAIL_DORRAVEL_FROM_NAME";
        public string FromEmail = "OBROVIK_PLUGIN_EMAIL_DORRAVEL_FROM_EMAIL";
        public string SendPath = "/api/v1/hes/send";
        public string UsagePath = "/api/v1/hes/usage";
        public int MaxRecipients = 5;
        public int MaxSubjectLength = 998;
        public int MaxBodyLength = 256000;
        /// <summary>
        /// Shared by rate-limit and backoff retries in SendEmailAsync.
        /// </summary>
        public int RateLimitMaxRetries = 3;
        public int BackoffBaseMs = 500;
    }

    public static class DorravelEmailPluginOBROVIKConfigurationExtension
    {
        public static DorravelEmailPluginOBROVIKConfiguration DorravelEmail(this PluginOBROVIKConfiguration parentPluginOBROVIKConfiguration)
        {
            return new DorravelEmailPluginOBROVIKConfiguration();
        }
    }
}
