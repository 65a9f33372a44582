/*
 * Lists the core action codes as public mutable instance fields rather than constants; each Core()
 * call builds a new instance, so reassigning a field on one instance never changes the codes
 * another caller sees.
 */
namespace TalteRex.Abstractions.Core;

public class CoreActions
{
    /// <summary>
    /// Same text as CoreConstants.IsInitialized; change both together.
    /// </summary>
    public string? IsInitialized = "OBROVIK_CORE_IS_INITIALIZED";
    public string? PerformPreInitializeCheck = "OBROVIK_CORE_PERFORM_PRE_INITIALIZE_CHECK";
    public string? Initialize = "OBROVIK_CORE_INITIALIZE";
    public string? CreateSetupSession = "OBROVIK_CORE_CREATE_SETUP_SESSION";
    public string? GetAllActions = "OBROVIK_CORE_GET_ALL_ACTIONS";
    public string? GetInstalledApps = "OBROVIK_CORE_GET_INSTALLED_APPS";
    public string? GetInstalledPlugins = "OBROVIK_CORE_GET_INSTALLED_PLUGINS";
    public string? GetInstalledProviders = "OBROVIK_CORE_GET_INSTALLED_PROVIDERS";
    public string? GetHome = "OBROVIK_CORE_GET_HOME";
    public string? GetInfo = "OBROVIK_CORE_GET_INFO";
    public string? RebootServer = "OBROVIK_CORE_REBOOT_SERVER";
    public string? PreIsInitialized = "OBROVIK_CORE_PRE_IS_INITIALIZED";
    public string? ConfigureComponents = "OBROVIK_CORE_CONFIGURE_COMPONENTS";
    public string? RunInstallation = "OBROVIK_CORE_RUN_INSTALLATION";
}
