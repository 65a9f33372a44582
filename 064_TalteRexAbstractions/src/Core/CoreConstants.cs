/*
 * Names and strings shared across the code as compile-time constants, so their values are copied
 * into each assembly that uses them and a change only takes effect once those callers are rebuilt.
 */
namespace TalteRex.Abstractions.Core
{
    public class CoreConstants
    {
        public const string version = "v4";

        public const string talteRex = "TalteRex";
        public const string talteRexCore = "OBROVIK_CORE";
        public const string plugin = "Plugin";
        public const string provider = "Provider";
        public const string app = "App";
        public const string applicationName = "Dorravel Workspace";

        public const string TalteRexComponents = "TalteRexComponents";

        /// <summary>
        /// Holds the same text as talteRex, and IsInitialized below matches
        /// CoreActions.IsInitialized.
        /// </summary>
        public const string TalteRex = "TalteRex";
        public const string Settings = "Settings";
        public const string Media = "Media";
        public const string IsInitialized = "OBROVIK_CORE_IS_INITIALIZED";
        public const string Logo = "OBROVIK_BRANDING_LOGO";

        /// <summary>
        /// This is the CDN path for the TalteRex
        /// </summary>
        public const string ComponentCDNPath = "https://cdn.components.example/workspace/components/";
    }
}
