/*
 * Groups action identifier strings under Actions through extension methods: Core(), App(),
 * Plugin() and Provider() each build a fresh holder object, so callers write chains like
 * Actions.Get().Core().Initialize. The App, Plugin and Provider holders carry no members here;
 * other areas add their own sets on top of them, as AI() and Archive() extend ProviderActions.
 */
namespace TalteRex.Abstractions.Core
{
    public class AppActions
    {
    }

    public static class AppActionsExtension
    {
        public static AppActions App(this Actions ev)
        {
            return new AppActions();
        }
    }

    public class CoreActions
    {
        /// <summary>
        /// These fields are mutable instance strings, but Core() returns a new CoreActions on every
        /// call, so changing one copy never reaches another; IsInitialized holds the same text as
        /// CoreConstants.IsInitialized.
        /// </summary>
        public string IsInitialized = "OBROVIK_CORE_IS_INITIALIZED";
        public string PerformPreInitializeCheck = "OBROVIK_CORE_PERFORM_PRE_INITIALIZE_CHECK";
        public string Initialize = "OBROVIK_CORE_INITIALIZE";
        public string CreateSetupSession = "OBROVIK_CORE_CREATE_SETUP_SESSION";

        public string GetAllActions = "OBROVIK_CORE_GET_ALL_ACTIONS";
        public string GetInstalledApps = "OBROVIK_CORE_GET_INSTALLED_APPS";
        public string GetInstalledPlugins = "OBROVIK_CORE_GET_INSTALLED_PLUGINS";
        public string GetInstalledProviders = "OBROVIK_CORE_GET_INSTALLED_PROVIDERS";
        public string GetHome = "OBROVIK_CORE_GET_HOME";
        public string GetInfo = "OBROVIK_CORE_GET_INFO";
        public string RebootServer = "OBROVIK_CORE_REBOOT_SERVER";
        public string PreIsInitialized = "OBROVIK_CORE_PRE_IS_INITIALIZED";
        public string ConfigureComponents = "OBROVIK_CORE_CONFIGURE_COMPONENTS";
        public string RunInstallation = "OBROVIK_CORE_RUN_INSTALLATION";
    }

    public static class TalteRexCoreActionsExtension
    {
        public static CoreActions Core(this Actions ev)
        {
            return new CoreActions();
        }
    }


    public class PluginActions
    {
    }

    public static class PluginActionsExtension
    {
        public static PluginActions Plugin(this Actions ev)
        {
            return new PluginActions();
        }
    }

    public class ProviderActions
    {

    }

    public static class ProviderActionsExtension
    {
        public static ProviderActions Provider(this Actions ev)
        {
            return new ProviderActions();
        }
    }
}
