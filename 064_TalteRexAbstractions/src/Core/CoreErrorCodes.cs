/*
 * Defines the core error catalogue as readonly instance fields, each an ErrorCode with a code
 * string, a message, optional extra information and the Type "Core". Callers reach it through the
 * Core extension on the ErrorCodes singleton, which builds a new CoreErrorCodes on every call, so
 * each lookup yields new ErrorCode objects. An entry is usually turned into a failed APIResult
 * with GetAPIResult, or copied with new detail text by WithAdditionalInformation. Because objects
 * differ from call to call, compare entries by their Code string, not by reference.
 */
using System;
using System.Reflection;

namespace TalteRex.Abstractions.Core
{
    /// <summary>
    /// Every field is an instance field, not static, so the ErrorCode objects belong to one
    /// CoreErrorCodes object. A caller that keeps one instance reuses the same objects, while two
    /// instances never share them.
    /// </summary>
    public class CoreErrorCodes
    {
        /// <summary>
        /// Static shortcut that returns the shared ErrorCodes object, not a CoreErrorCodes, so
        /// reaching these fields still goes through ErrorCodes.Get().Core().
        /// </summary>
        public static ErrorCodes Get() => ErrorCodes.Get();
        /// <summary>
        /// Message is readable prose here, while many later entries reuse the code itself as the
        /// message. AdditionalErrorInformation is null, so GetAPIResult uses the caller's text, or
        /// an empty string when no text is passed.
        /// </summary>
        public readonly ErrorCode SERVICE_ALREADY_LOADED = new ErrorCode { Code = "SERVICE_ALREADY_LOADED", Message = "The service has already been loaded.", AdditionalErrorInformation = null, Type = "Core" };
        /// <summary>
        /// Message repeats the code string, so a client that shows Message sees the identifier
        /// itself. Any detail has to come from WithAdditionalInformation or the GetAPIResult
        /// argument.
        /// </summary>
        public readonly ErrorCode DATA_VALIDATION_ERROR = new ErrorCode { Code = "DATA_VALIDATION_ERROR", Message = "DATA_VALIDATION_ERROR", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode LOAD_METHOD_NOT_FOUND = new ErrorCode { Code = "LOAD_METHOD_NOT_FOUND", Message = "Load method not found for this service.", AdditionalErrorInformation = null, Type = "Core" };
        /// <summary>
        /// This initializer and the next three do not set AdditionalErrorInformation, so that
        /// property keeps its default value rather than being assigned null explicitly.
        /// </summary>
        public readonly ErrorCode INVALID_PLUGIN_CONFIGURATION = new ErrorCode { Code = "INVALID_PLUGIN_CONFIGURATION", Message = "The plugin could not be loaded. Ensure the plugin configuration is correct.", Type = "Core" };
        public readonly ErrorCode INVALID_PROVIDER_CONFIGURATION = new ErrorCode { Code = "INVALID_PROVIDER_CONFIGURATION", Message = "The provider could not be loaded. Ensure the provider configuration is correct.", Type = "Core" };
        public readonly ErrorCode INVALID_APP_CONFIGURATION = new ErrorCode { Code = "INVALID_APP_CONFIGURATION", Message = "The app could not be loaded. Ensure the app configuration is correct.", Type = "Core" };
        public readonly ErrorCode DEPENDENCY_NOT_RESOLVED = new ErrorCode { Code = "DEPENDENCY_NOT_RESOLVED", Message = "The dependency for the plugin could not be resolved.", Type = "Core" };
        /// <summary>
        /// One of the few entries with preset AdditionalErrorInformation. For example,
        /// GetAPIResult() returns the preset sentence below as the extra information, while
        /// GetAPIResult("missing key") returns "missing key" instead, because a non-empty argument
        /// always wins.
        /// </summary>
        public readonly ErrorCode PLUGIN_FAILED_SHOULDLOAD_CHECK = new ErrorCode
        {
            Code = "PLUGIN_FAILED_SHOULDLOAD_CHECK",
            Message = "Plugin cannot be loaded because it failed the 'ShouldLoad' check. Ensure that the plugin meets all necessary conditions for loading.",
            AdditionalErrorInformation = "The plugin might be missing required configuration, dependencies, or may not be compatible with the current environment.",
            Type = "Core"
        };
        /// <summary>
        /// Mirrors the plugin entry above for apps, including preset AdditionalErrorInformation
        /// that GetAPIResult falls back to when the caller supplies no text.
        /// </summary>
        public readonly ErrorCode APP_FAILED_SHOULDLOAD_CHECK = new ErrorCode
        {
            Code = "APP_FAILED_SHOULDLOAD_CHECK",
            Message = "App cannot be loaded because it failed the 'ShouldLoad' check. Ensure that the app meets all necessary conditions for loading.",
            AdditionalErrorInformation = "The app might be missing required configuration, dependencies, or may not be compatible with the current environment.",
            Type = "Core"
        };
        /// <summary>
        /// Unlike the plugin and app variants, this provider entry sets AdditionalErrorInformation
        /// to null, so GetAPIResult() without an argument returns an empty string for that field.
        /// </summary>
        public readonly ErrorCode PROVIDER_FAILED_SHOULDLOAD_CHECK = new ErrorCode
        {
            Code = "PROVIDER_FAILED_SHOULDLOAD_CHECK",
            Message = "Provider cannot be loaded because it failed the 'ShouldLoad' check. Ensure that the provider meets all necessary conditions for loading.",
            AdditionalErrorInformation = null,
            Type = "Core"
        };
        /// <summary>
        /// The account entries from here through PASSWORD_NOT_VALID all use the code as the message
        /// and have null extra information, so the specific reason must come from the caller.
        /// </summary>
        public readonly ErrorCode CREDENTIALS_NOT_VALID = new ErrorCode { Code = "CREDENTIALS_NOT_VALID", Message = "CREDENTIALS_NOT_VALID", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode USERNAME_TOO_SHORT = new ErrorCode { Code = "USERNAME_TOO_SHORT", Message = "USERNAME_TOO_SHORT", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode FULLNAME_CANNOT_BE_EMPTY = new ErrorCode { Code = "FULLNAME_CANNOT_BE_EMPTY", Message = "FULLNAME_CANNOT_BE_EMPTY", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode PASSWORD_NOT_VALID = new ErrorCode { Code = "PASSWORD_NOT_VALID", Message = "PASSWORD_NOT_VALID", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode ERROR_GETTING_COLLECTION_LIST = new ErrorCode { Code = "ERROR_GETTING_COLLECTION_LIST", Message = "ERROR_GETTING_COLLECTION_LIST", AdditionalErrorInformation = null, Type = "Core" };
        /// <summary>
        /// This entry, OBROVIK_ALREADY_INITIALIZED and OBROVIK_NOT_INITIALIZED share the OBROVIK
        /// prefix that is also used by the installation phase types that TalteRexAppBase takes.
        /// </summary>
        public readonly ErrorCode OBROVIK_INITIALIZATION_FAILED = new ErrorCode { Code = "OBROVIK_INITIALIZATION_FAILED", Message = "OBROVIK_INITIALIZATION_FAILED", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode OBROVIK_ALREADY_INITIALIZED = new ErrorCode { Code = "OBROVIK_ALREADY_INITIALIZED", Message = "OBROVIK_ALREADY_INITIALIZED", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode INVALID_COLLECTION_IN_CONFIGURATION = new ErrorCode { Code = "INVALID_COLLECTION_IN_CONFIGURATION", Message = "INVALID_COLLECTION_IN_CONFIGURATION", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode INVALID_COMPONENT_TYPE = new ErrorCode { Code = "INVALID_COMPONENT_TYPE", Message = "INVALID_COMPONENT_TYPE", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode COLLECTION_NO_ATTRIBUTES = new ErrorCode { Code = "COLLECTION_NO_ATTRIBUTES", Message = "COLLECTION_NO_ATTRIBUTES", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode OBROVIK_NOT_INITIALIZED = new ErrorCode { Code = "OBROVIK_NOT_INITIALIZED", Message = "OBROVIK_NOT_INITIALIZED", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode SERVICE_NOT_FOUND = new ErrorCode { Code = "SERVICE_NOT_FOUND", Message = "SERVICE_NOT_FOUND", AdditionalErrorInformation = null, Type = "Core" };
        /// <summary>
        /// Message is prose here, unlike the bare-code messages around it, so the text a client
        /// receives varies in style across entries of the same Type.
        /// </summary>
        public readonly ErrorCode PROVIDER_NOT_ASSOCIATED_WITH_PLUGIN = new ErrorCode { Code = "PROVIDER_NOT_ASSOCIATED_WITH_PLUGIN", Message = "Provider is required but not associated with any plugins.", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode DIRECTORY_NOT_EXISTS = new ErrorCode { Code = "DIRECTORY_NOT_EXISTS", Message = "Base directory does not exist.", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode ERROR_DESERIALIZING_PACKAGE_FILE = new ErrorCode { Code = "ERROR_DESERIALIZING_PACKAGE_FILE", Message = "Error reading or deserializing package file.", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode FILTER_NOT_FOUND = new ErrorCode { Code = "FILTER_NOT_FOUND", Message = "Filter not found.", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode ACTION_NOT_FOUND = new ErrorCode { Code = "ACTION_NOT_FOUND", Message = "Action not found.", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode COMPONENT_ACTION_NOT_ALLOWED = new ErrorCode { Code = "COMPONENT_ACTION_NOT_ALLOWED", Message = "COMPONENT_ACTION_NOT_ALLOWED", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode FILE_NOT_FOUND = new ErrorCode { Code = "FILE_NOT_FOUND", Message = "File not found.", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode FUNCTION_NOT_FOUND = new ErrorCode { Code = "FUNCTION_NOT_FOUND", Message = "Function not found.", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode ASSEMBLY_NOT_FOUND = new ErrorCode { Code = "ASSEMBLY_NOT_FOUND", Message = "Assembly not found.", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode INVOKE_ERROR = new ErrorCode { Code = "INVOKE_ERROR", Message = "Invoke Error", AdditionalErrorInformation = null, Type = "Core" };
        /// <summary>
        /// Success is modelled here as an ErrorCode with Type Core. The defaults in TalteRexAppBase
        /// instead build their success results from SuccessCodes.
        /// </summary>
        public readonly ErrorCode SUCCESS = new ErrorCode { Code = "SUCCESS", Message = "SUCCESS", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode DATABASE_PROVIDER_NOT_FOUND = new ErrorCode { Code = "DATABASE_PROVIDER_NOT_FOUND", Message = "DATABASE_PROVIDER_NOT_FOUND", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode AUTHENTICATION_PROVIDER_NOT_FOUND = new ErrorCode { Code = "AUTHENTICATION_PROVIDER_NOT_FOUND", Message = "AUTHENTICATION_PROVIDER_NOT_FOUND", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode PRE_INITIALIZATION_FAILED = new ErrorCode { Code = "PRE_INITIALIZATION_FAILED", Message = "PRE_INITIALIZATION_FAILED", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode DATABASE_PLUGIN_NOT_FOUND = new ErrorCode { Code = "DATABASE_PLUGIN_NOT_FOUND", Message = "DATABASE_PLUGIN_NOT_FOUND", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode AUTHENTICATION_PLUGIN_NOT_FOUND = new ErrorCode { Code = "AUTHENTICATION_PLUGIN_NOT_FOUND", Message = "AUTHENTICATION_PLUGIN_NOT_FOUND", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode INVALID_CONFIGURATION = new ErrorCode { Code = "INVALID_CONFIGURATION", Message = "INVALID_CONFIGURATION", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode CORE_DIRECTORY_NOT_FOUND = new ErrorCode { Code = "CORE_DIRECTORY_NOT_FOUND", Message = "CORE_DIRECTORY_NOT_FOUND", AdditionalErrorInformation = null, Type = "Core" };
        /// <summary>
        /// Code strings are matched exactly as spelled, so renaming one changes what API clients
        /// receive in APIResult.ErrorCode.
        /// </summary>
        public readonly ErrorCode NO_CORE_REGISTERD = new ErrorCode { Code = "NO_CORE_REGISTERD", Message = "No Dorravel workspace cores are registered in the service provider", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode SERVICE_PROVIDER_NOT_FOUND = new ErrorCode { Code = "SERVICE_PROVIDER_NOT_FOUND", Message = "Service provider not found", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode CORE_NOT_FOUND = new ErrorCode { Code = "CORE_NOT_FOUND", Message = "No Dorravel workspace core found", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode ENTITLEMENT_INSUFICENT = new ErrorCode { Code = "ENTITLEMENT_INSUFICENT", Message = "ENTITLEMENT_INSUFICENT", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode CONTEXT_NOT_FOUND = new ErrorCode { Code = "CONTEXT_NOT_FOUND", Message = "CONTEXT_NOT_FOUND", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode INSTANCE_NOT_FOUND = new ErrorCode { Code = "INSTANCE_NOT_FOUND", Message = "INSTANCE_NOT_FOUND", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode INVALID_SESSION = new ErrorCode { Code = "INVALID_SESSION", Message = "INVALID_SESSION", AdditionalErrorInformation = null, Type = "Core" };
        /// <summary>
        /// The three CANNOT_BE_NULL entries carry no detail, so the only context a client gets
        /// about which value was missing is what a caller attaches.
        /// </summary>
        public readonly ErrorCode CODE_CANNOT_BE_NULL = new ErrorCode { Code = "CODE_CANNOT_BE_NULL", Message = "CODE_CANNOT_BE_NULL", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode VERSION_CANNOT_BE_NULL = new ErrorCode { Code = "VERSION_CANNOT_BE_NULL", Message = "VERSION_CANNOT_BE_NULL", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode TYPE_CANNOT_BE_NULL = new ErrorCode { Code = "TYPE_CANNOT_BE_NULL", Message = "TYPE_CANNOT_BE_NULL", AdditionalErrorInformation = null, Type = "Core" };
        /// <summary>
        /// Install, uninstall and update failures each get their own code, so a client can tell
        /// which operation failed from ErrorCode alone.
        /// </summary>
        public readonly ErrorCode FAILED_TO_INSTALL_COMPONENT = new ErrorCode { Code = "FAILED_TO_INSTALL_COMPONENT", Message = "FAILED_TO_INSTALL_COMPONENT", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode COMPONENT_NOT_FOUND = new ErrorCode { Code = "COMPONENT_NOT_FOUND", Message = "COMPONENT_NOT_FOUND", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode FAILED_TO_UNINSTALL_COMPONENT = new ErrorCode { Code = "FAILED_TO_UNINSTALL_COMPONENT", Message = "FAILED_TO_UNINSTALL_COMPONENT", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode FAILED_TO_UPDATE_COMPONENT = new ErrorCode { Code = "FAILED_TO_UPDATE_COMPONENT", Message = "FAILED_TO_UPDATE_COMPONENT", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode FAILED_TO_SET_CONFIGURATION = new ErrorCode { Code = "FAILED_TO_SET_CONFIGURATION", Message = "FAILED_TO_SET_CONFIGURATION", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode NO_PARAMETERS_FOUND = new ErrorCode { Code = "NO_PARAMETERS_FOUND", Message = "NO_PARAMETERS_FOUND", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode FAILED_TO_GET_CONFIGURATION = new ErrorCode { Code = "FAILED_TO_GET_CONFIGURATION", Message = "FAILED_TO_GET_CONFIGURATION", AdditionalErrorInformation = null, Type = "Core" };
        /// <summary>
        /// The refusal codes from here to COMPONENT_DEPENDENCY_NOT_INSTALLED each name a specific
        /// rule that blocked the operation, separate from the general FAILED_TO codes above.
        /// </summary>
        public readonly ErrorCode CANNOT_UNINSTALL_REQUIRED_COMPONENT = new ErrorCode { Code = "CANNOT_UNINSTALL_REQUIRED_COMPONENT", Message = "CANNOT_UNINSTALL_REQUIRED_COMPONENT", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode CANNOT_DELETE_LAST_REQUIRED_PROVIDER_PLUGIN = new ErrorCode { Code = "CANNOT_DELETE_LAST_REQUIRED_PROVIDER_PLUGIN", Message = "CANNOT_DELETE_LAST_REQUIRED_PROVIDER_PLUGIN", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode COMPONENT_HAS_DEPENDENTS = new ErrorCode { Code = "COMPONENT_HAS_DEPENDENTS", Message = "COMPONENT_HAS_DEPENDENTS", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode CANNOT_INSTALL_PROVIDER = new ErrorCode { Code = "CANNOT_INSTALL_PROVIDER", Message = "CANNOT_INSTALL_PROVIDER", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode CANNOT_UNINSTALL_PROVIDER = new ErrorCode { Code = "CANNOT_UNINSTALL_PROVIDER", Message = "CANNOT_UNINSTALL_PROVIDER", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode CANNOT_UPDATE_PROVIDER = new ErrorCode { Code = "CANNOT_UPDATE_PROVIDER", Message = "CANNOT_UPDATE_PROVIDER", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode COMPONENT_ALREADY_INSTALLED = new ErrorCode { Code = "COMPONENT_ALREADY_INSTALLED", Message = "COMPONENT_ALREADY_INSTALLED", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode COMPONENT_DEPENDENCY_NOT_INSTALLED = new ErrorCode { Code = "COMPONENT_DEPENDENCY_NOT_INSTALLED", Message = "COMPONENT_DEPENDENCY_NOT_INSTALLED", AdditionalErrorInformation = null, Type = "Core" };
        /// <summary>
        /// The version and dependency entries from here to NO_COMPATIBLE_PROVIDER_VERSION preset
        /// AdditionalErrorInformation. GetAPIResult() without an argument returns that explanation,
        /// and a non-empty argument replaces it.
        /// </summary>
        public readonly ErrorCode PROVIDER_VERSION_INCOMPATIBLE = new ErrorCode
        {
            Code = "PROVIDER_VERSION_INCOMPATIBLE",
            Message = "PROVIDER_VERSION_INCOMPATIBLE",
            AdditionalErrorInformation = "The installed provider version does not satisfy the component's compatibility requirements.",
            Type = "Core"
        };
        public readonly ErrorCode PLUGIN_VERSION_INCOMPATIBLE = new ErrorCode
        {
            Code = "PLUGIN_VERSION_INCOMPATIBLE",
            Message = "PLUGIN_VERSION_INCOMPATIBLE",
            AdditionalErrorInformation = "Updating the provider would break compatibility with one or more installed plugins.",
            Type = "Core"
        };
        /// <summary>
        /// Its preset detail says the chosen plugin does not implement the provider it was selected
        /// for, which a client receives unless the caller passes its own text.
        /// </summary>
        public readonly ErrorCode PROVIDER_PLUGIN_MISMATCH = new ErrorCode
        {
            Code = "PROVIDER_PLUGIN_MISMATCH",
            Message = "PROVIDER_PLUGIN_MISMATCH",
            AdditionalErrorInformation = "The selected plugin does not implement the provider it was chosen for.",
            Type = "Core"
        };
        public readonly ErrorCode CIRCULAR_PROVIDER_PLUGIN_DEPENDENCY = new ErrorCode
        {
            Code = "CIRCULAR_PROVIDER_PLUGIN_DEPENDENCY",
            Message = "CIRCULAR_PROVIDER_PLUGIN_DEPENDENCY",
            AdditionalErrorInformation = "The selected provider plugins depend on each other in a cycle.",
            Type = "Core"
        };
        /// <summary>
        /// Its preset detail refers to the required compatibility range, so a caller that wants to
        /// report the actual range must pass it as the argument to override the text.
        /// </summary>
        public readonly ErrorCode NO_COMPATIBLE_PROVIDER_VERSION = new ErrorCode
        {
            Code = "NO_COMPATIBLE_PROVIDER_VERSION",
            Message = "NO_COMPATIBLE_PROVIDER_VERSION",
            AdditionalErrorInformation = "No published provider version satisfies the required compatibility range.",
            Type = "Core"
        };
        public readonly ErrorCode CANNOT_UNINSTALL_CORE_COMPONENT = new ErrorCode { Code = "CANNOT_UNINSTALL_CORE_COMPONENT", Message = "CANNOT_UNINSTALL_CORE_COMPONENT", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode VERSION_NOT_FOUND = new ErrorCode { Code = "VERSION_NOT_FOUND", Message = "VERSION_NOT_FOUND", AdditionalErrorInformation = null, Type = "Core" };
        public readonly ErrorCode INVALID_HUB_CHANNEL_SELECTED = new ErrorCode { Code = "INVALID_HUB_CHANNEL_SELECTED", Message = "INVALID_HUB_CHANNEL_SELECTED", AdditionalErrorInformation = null, Type = "Core" };
        /// <summary>
        /// Last entry, again with preset extra text. Adding an entry means adding a field here,
        /// because callers reach entries only as members of a CoreErrorCodes instance.
        /// </summary>
        public readonly ErrorCode COMPONENT_NOT_ALLOWED_FOR_DEPLOYMENT = new ErrorCode
        {
            Code = "COMPONENT_NOT_ALLOWED_FOR_DEPLOYMENT",
            Message = "COMPONENT_NOT_ALLOWED_FOR_DEPLOYMENT",
            AdditionalErrorInformation = "This component cannot be installed on a managed workspace.",
            Type = "Core"
        };
    }

    /// <summary>
    /// Extension entry point that hangs the core catalogue off the ErrorCodes singleton, so call
    /// sites read ErrorCodes.Get().Core().SOME_CODE.
    /// </summary>
    public static class CoreErrorCodeExtension
    {
        /// <summary>
        /// The ErrorCodes argument is never read, so any instance gives the same result, and so
        /// does null when the method is called in static form.
        /// </summary>
        public static CoreErrorCodes Core(this ErrorCodes ec)
        {
            // Builds a new catalogue on each call, allocating every ErrorCode field again. A
            // caller that looks up codes often can keep one instance instead.
            return new CoreErrorCodes();
        }
    }
}
