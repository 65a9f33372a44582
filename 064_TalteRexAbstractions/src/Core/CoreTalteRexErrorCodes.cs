/*
 * Defines the component error codes with Type "Component", exposed through a TalteRex extension on
 * ErrorCodes that returns a new TalteRexComponentErrorCodes on each call.
 */
using System;

namespace TalteRex.Abstractions.Core
{
    /// <summary>
    /// Unlike the core and generic catalogues, this class has no static Get shortcut. Every message
    /// here repeats its code, and the extra information is null.
    /// </summary>
    public class TalteRexComponentErrorCodes
    {
        public readonly ErrorCode COMPONENT_NOT_LOADED = new ErrorCode { Code = "COMPONENT_NOT_LOADED", Message = "COMPONENT_NOT_LOADED", AdditionalErrorInformation = null, Type = "Component" };
        public readonly ErrorCode COMPONENTS_INSTALLATION_FAILED = new ErrorCode { Code = "COMPONENTS_INSTALLATION_FAILED", Message = "COMPONENTS_INSTALLATION_FAILED", AdditionalErrorInformation = null, Type = "Component" };
        public readonly ErrorCode COMPONENTS_UNINSTALLATION_FAILED = new ErrorCode { Code = "COMPONENTS_UNINSTALLATION_FAILED", Message = "COMPONENTS_UNINSTALLATION_FAILED", AdditionalErrorInformation = null, Type = "Component" };
        public readonly ErrorCode PLUGIN_NOT_FOUND = new ErrorCode { Code = "PLUGIN_NOT_FOUND", Message = "PLUGIN_NOT_FOUND", AdditionalErrorInformation = null, Type = "Component" };
        public readonly ErrorCode INVALID_PLUGIN = new ErrorCode { Code = "INVALID_PLUGIN", Message = "INVALID_PLUGIN", AdditionalErrorInformation = null, Type = "Component" };
    }

    public static class ComponentErrorCodesExtension
    {
        /// <summary>
        /// The extension is named TalteRex, so call sites read
        /// ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.
        /// </summary>
        public static TalteRexComponentErrorCodes TalteRex(this ErrorCodes ec)
        {
            return new TalteRexComponentErrorCodes();
        }
    }
}
