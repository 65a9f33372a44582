/*
 * Holds fixed platform names and codes as compile-time constants, which are copied into calling
 * assemblies at build time, so changing one requires rebuilding those assemblies.
 */
namespace TalteRex.Abstractions.Core;

public class CoreConstants
{
    public const string version = "v4";
    public const string talteRex = "TalteRex";
    public new const string talteRexCore = "OBROVIK_CORE";
    public new const string plugin = "Plugin";
    public new const string provider = "Provider";
    public const string app = "App";
    public const string applicationName = "Dorravel Workspace";
    public const string TalteRexComponents = "TalteRexComponents";
    /// <summary>
    /// C# names are case sensitive, so this and talteRex are separate constants with equal
    /// values.
    /// </summary>
    public const string TalteRex = "TalteRex";
    public const string Settings = "Settings";
    public const string Media = "Media";
    /// <summary>
    /// Same value as CoreActions.IsInitialized.
    /// </summary>
    public const string IsInitialized = "OBROVIK_CORE_IS_INITIALIZED";

    public const string Logo = "OBROVIK_BRANDING_LOGO";

    // Base URL for hosted component assets.
    public const string ComponentCDNPath = "https://cdn.vendor.example/workspace/components/";
}
