/*
 * Groups the success codes of type "Core" behind SuccessCodes.Get().Core(), the chain the base
 * classes use for CONFIGURATION_SET_SUCCESSFULLY. Every entry uses its own name as both Code and
 * Message. GetAPIResult later copies Code and Message into an APIResult with Success set to true.
 * Core() builds a new CoreSuccessCodes on each call, so each chain gets its own SuccessCode
 * objects, and a change to one of them does not reach other callers.
 */
namespace TalteRex.Abstractions.Core;

public static class CoreSuccessCodeExtension
{
    /// <summary>
    /// The SuccessCodes argument only anchors the extension call; the returned set is built fresh
    /// and does not depend on it.
    /// </summary>
    public static CoreSuccessCodes Core(this SuccessCodes sc)
    {
        return new CoreSuccessCodes();
    }
}


public class CoreSuccessCodes
{
    /// <summary>
    /// Static, so it is reached as CoreSuccessCodes.Get() rather than through an instance; it
    /// returns the shared SuccessCodes root.
    /// </summary>
    public static SuccessCodes Get() => SuccessCodes.Get();
    /// <summary>
    /// Same Code and Message as SERVER_RUNNING in the API set; only Type differs. GetAPIResult does
    /// not copy Type, so both yield an APIResult with the same fields.
    /// </summary>
    public readonly SuccessCode SERVER_RUNNING = new() { Code = "SERVER_RUNNING", Message = "SERVER_RUNNING", Type = "Core" };
    public readonly SuccessCode OBROVIK_INITIALIZED_SUCCESSFULLY = new() { Code = "OBROVIK_INITIALIZED_SUCCESSFULLY", Message = "OBROVIK_INITIALIZED_SUCCESSFULLY", Type = "Core" };
    public readonly SuccessCode OBROVIK_IS_INITIALIZED = new() { Code = "OBROVIK_IS_INITIALIZED", Message = "OBROVIK_IS_INITIALIZED", Type = "Core" };
    public readonly SuccessCode CORE_ADDED = new() { Code = "CORE_ADDED", Message = "CORE_ADDED", Type = "Core" };
    public readonly SuccessCode HOME_LOADED = new() { Code = "HOME_LOADED", Message = "HOME_LOADED", Type = "Core" };
    public readonly SuccessCode FILE_DOWNLOADED = new() { Code = "FILE_DOWNLOADED", Message = "FILE_DOWNLOADED", Type = "Core" };
    public readonly SuccessCode CORE_INFO_LOADED = new() { Code = "CORE_INFO_LOADED", Message = "CORE_INFO_LOADED", Type = "Core" };
    public readonly SuccessCode ACTIONS_INFO = new() { Code = "ACTIONS_INFO", Message = "ACTIONS_INFO", Type = "Core" };
    public readonly SuccessCode PRE_INITIALIZATION_SUCCESSFUL = new() { Code = "PRE_INITIALIZATION_SUCCESSFUL", Message = "PRE_INITIALIZATION_SUCCESSFUL", Type = "Core" };
    /// <summary>
    /// Returned by the default SaveConfiguration of the core, plugin and provider base classes.
    /// </summary>
    public readonly SuccessCode CONFIGURATION_SET_SUCCESSFULLY = new() { Code = "CONFIGURATION_SET_SUCCESSFULLY", Message = "CONFIGURATION_SET_SUCCESSFULLY", Type = "Core" };
    /// <summary>
    /// Returned, wrapped in a completed task, by the default TestConfiguration of the same three
    /// base classes.
    /// </summary>
    public readonly SuccessCode CONFIGURATION_VALIDATION_SUCCESS = new() { Code = "CONFIGURATION_VALIDATION_SUCCESS", Message = "CONFIGURATION_VALIDATION_SUCCESS", Type = "Core" };
    public readonly SuccessCode COMPONENTS_INFO_LOADED = new() { Code = "COMPONENTS_INFO_LOADED", Message = "COMPONENTS_INFO_LOADED", Type = "Core" };
    public readonly SuccessCode NO_EXTENSION_FOUND = new() { Code = "NO_EXTENSION_FOUND", Message = "NO_EXTENSION_FOUND", Type = "Core" };
    public readonly SuccessCode ACTION_OPEN = new() { Code = "ACTION_OPEN", Message = "ACTION_OPEN", Type = "Core" };
    public readonly SuccessCode NO_NEED_TO_CHECK_INITIALIZATION = new() { Code = "NO_NEED_TO_CHECK_INITIALIZATION", Message = "NO_NEED_TO_CHECK_INITIALIZATION", Type = "Core" };
    public readonly SuccessCode ENTITLEMENTS_LOADED = new() { Code = "ENTITLEMENTS_LOADED", Message = "ENTITLEMENTS_LOADED", Type = "Core" };
    public readonly SuccessCode ENTITLEMENT_VERIFIED = new() { Code = "ENTITLEMENT_VERIFIED", Message = "ENTITLEMENT_VERIFIED", Type = "Core" };
    public readonly SuccessCode INSTANCE_INFORMATION_LOADED = new() { Code = "INSTANCE_INFORMATION_LOADED", Message = "INSTANCE_INFORMATION_LOADED", Type = "Core" };
    public readonly SuccessCode SESSION_CREATED = new() { Code = "SESSION_CREATED", Message = "SESSION_CREATED", Type = "Core" };
    public readonly SuccessCode PLUGINS_ALREADY_CONFIGURED = new() { Code = "PLUGINS_ALREADY_CONFIGURED", Message = "PLUGINS_ALREADY_CONFIGURED", Type = "Core" };
    /// <summary>
    /// Shares its Code with COMPONENT_INSTALLED in the component set, which has Type "Component".
    /// Results built from either carry the same SuccessCode and Message.
    /// </summary>
    public readonly SuccessCode COMPONENT_INSTALLED = new() { Code = "COMPONENT_INSTALLED", Message = "COMPONENT_INSTALLED", Type = "Core" };
    public readonly SuccessCode COMPONENT_UNINSTALLED = new() { Code = "COMPONENT_UNINSTALLED", Message = "COMPONENT_UNINSTALLED", Type = "Core" };
    public readonly SuccessCode COMPONENT_UPDATED = new() { Code = "COMPONENT_UPDATED", Message = "COMPONENT_UPDATED", Type = "Core" };
    public readonly SuccessCode CONFIGURATION_RETRIEVED_SUCCESSFULLY = new() { Code = "CONFIGURATION_RETRIEVED_SUCCESSFULLY", Message = "CONFIGURATION_RETRIEVED_SUCCESSFULLY", Type = "Core" };
    public readonly SuccessCode VALIDATION_PASSED = new() { Code = "VALIDATION_PASSED", Message = "VALIDATION_PASSED", Type = "Core" };
    public readonly SuccessCode COMPONENT_DOWNLOADED_AND_EXTRACTED = new() { Code = "COMPONENT_DOWNLOADED_AND_EXTRACTED", Message = "COMPONENT_DOWNLOADED_AND_EXTRACTED", Type = "Core" };
    public readonly SuccessCode DEPENDENCIES_VALIDATED = new() { Code = "DEPENDENCIES_VALIDATED", Message = "DEPENDENCIES_VALIDATED", Type = "Core" };
    public readonly SuccessCode ALREADY_ON_TARGET_VERSION = new() { Code = "ALREADY_ON_TARGET_VERSION", Message = "ALREADY_ON_TARGET_VERSION", Type = "Core" };
    public readonly SuccessCode VERSION_UPDATED = new() { Code = "VERSION_UPDATED", Message = "VERSION_UPDATED", Type = "Core" };
}
