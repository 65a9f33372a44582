/*
 * Groups success codes of type "Component" behind SuccessCodes.Get().TalteRex(). They cover
 * component loading, schema and data phases, pre and post install or uninstall steps, and plugin
 * initialization. Each entry uses its own name as both Code and Message. TalteRex() builds a new
 * instance on every call, so no SuccessCode object here is shared between callers.
 */
namespace TalteRex.Abstractions.Core;

public static class TalteRexComponentSuccessCodesExtension
{
    public static TalteRexComponentSuccessCodes TalteRex(this SuccessCodes sc)
    {
        return new TalteRexComponentSuccessCodes();
    }
}


public class TalteRexComponentSuccessCodes
{
    /// <summary>
    /// Static shortcut to the shared SuccessCodes root, reached as
    /// TalteRexComponentSuccessCodes.Get().
    /// </summary>
    public static SuccessCodes Get() => SuccessCodes.Get();
    public readonly SuccessCode COMPONENT_LOADED = new() { Code = "COMPONENT_LOADED", Message = "COMPONENT_LOADED", Type = "Component" };
    public readonly SuccessCode SCHEMA_INSTALLED = new() { Code = "SCHEMA_INSTALLED", Message = "SCHEMA_INSTALLED", Type = "Component" };
    public readonly SuccessCode SCHEMA_UN_INSTALLED = new() { Code = "SCHEMA_UN_INSTALLED", Message = "SCHEMA_UN_INSTALLED", Type = "Component" };
    public readonly SuccessCode DATA_UN_INSTALLED = new() { Code = "DATA_UN_INSTALLED", Message = "DATA_UN_INSTALLED", Type = "Component" };
    public readonly SuccessCode PRE_INSTALLED = new() { Code = "PRE_INSTALLED", Message = "PRE_INSTALLED", Type = "Component" };
    public readonly SuccessCode PRE_UN_INSTALLED = new() { Code = "PRE_UN_INSTALLED", Message = "PRE_UN_INSTALLED", Type = "Component" };
    public readonly SuccessCode DATA_PHASE_COMPLETED = new() { Code = "DATA_PHASE_COMPLETED", Message = "DATA_PHASE_COMPLETED", Type = "Component" };
    public readonly SuccessCode POST_INSTALLED = new() { Code = "POST_INSTALLED", Message = "POST_INSTALLED", Type = "Component" };
    public readonly SuccessCode POST_UN_INSTALLED = new() { Code = "POST_UN_INSTALLED", Message = "POST_UN_INSTALLED", Type = "Component" };
    public readonly SuccessCode COMPONENTS_INSTALLED = new() { Code = "COMPONENTS_INSTALLED", Message = "COMPONENTS_INSTALLED", Type = "Component" };
    /// <summary>
    /// Same Code as COMPONENT_INSTALLED in the core set. GetAPIResult copies Code and Message but
    /// not Type, so the resulting APIResults carry the same SuccessCode and Message.
    /// </summary>
    public readonly SuccessCode COMPONENT_INSTALLED = new() { Code = "COMPONENT_INSTALLED", Message = "COMPONENT_INSTALLED", Type = "Component" };
    /// <summary>
    /// Likewise matches COMPONENT_UNINSTALLED in the core set apart from Type.
    /// </summary>
    public readonly SuccessCode COMPONENT_UNINSTALLED = new() { Code = "COMPONENT_UNINSTALLED", Message = "COMPONENT_UNINSTALLED", Type = "Component" };
    public readonly SuccessCode PLUGIN_ALREADY_INITIALIZED = new() { Code = "PLUGIN_ALREADY_INITIALIZED", Message = "PLUGIN_ALREADY_INITIALIZED", Type = "Component" };
    public readonly SuccessCode PLUGIN_INITIALIZED = new() { Code = "PLUGIN_INITIALIZED", Message = "PLUGIN_INITIALIZED", Type = "Component" };
}
