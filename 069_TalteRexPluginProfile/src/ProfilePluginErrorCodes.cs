/*
 * Supplies the profile plugin's failure results as ErrorCode values, reached through a
 * ProfilePlugin() extension on ErrorCodes, for example errorCodes.ProfilePlugin().USER_NOT_FOUND.
 * Every code follows one pattern: Code is the field name, Message is that name behind the
 * OBROVIK_PLUGIN_PROFILE_ prefix, Type is "Profile" and AdditionalErrorInformation starts as null.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Profile
{
    /// <summary>
    /// The fields are readonly, so a field cannot be pointed at another ErrorCode, and each
    /// instance builds its own ErrorCode objects when it is constructed.
    /// </summary>
    public class ProfilePluginErrorCodes
    {
        public readonly ErrorCode DATA_CANNOT_BE_NULL = new ErrorCode { Code = "DATA_CANNOT_BE_NULL", Message = "OBROVIK_PLUGIN_PROFILE_DATA_CANNOT_BE_NULL", AdditionalErrorInformation = null, Type = "Profile" };
        public readonly ErrorCode USERNAME_TOO_SHORT = new ErrorCode { Code = "USERNAME_TOO_SHORT", Message = "OBROVIK_PLUGIN_PROFILE_USERNAME_TOO_SHORT", AdditionalErrorInformation = null, Type = "Profile" };
        public readonly ErrorCode USERNAME_INVALID = new ErrorCode { Code = "USERNAME_INVALID", Message = "OBROVIK_PLUGIN_PROFILE_USERNAME_INVALID", AdditionalErrorInformation = null, Type = "Profile" };
        public readonly ErrorCode PROFILE_PICTURE_NOT_FOUND = new ErrorCode { Code = "PROFILE_PICTURE_NOT_FOUND", Message = "OBROVIK_PLUGIN_PROFILE_PROFILE_PICTURE_NOT_FOUND", AdditionalErrorInformation = null, Type = "Profile" };
        public readonly ErrorCode COVER_PHOTO_NOT_FOUND = new ErrorCode { Code = "COVER_PHOTO_NOT_FOUND", Message = "OBROVIK_PLUGIN_PROFILE_COVER_PHOTO_NOT_FOUND", AdditionalErrorInformation = null, Type = "Profile" };
        public readonly ErrorCode ROLES_NOT_FOUND = new ErrorCode { Code = "ROLES_NOT_FOUND", Message = "OBROVIK_PLUGIN_PROFILE_ROLES_NOT_FOUND", AdditionalErrorInformation = null, Type = "Profile" };
        public readonly ErrorCode USER_NOT_FOUND = new ErrorCode { Code = "USER_NOT_FOUND", Message = "OBROVIK_PLUGIN_PROFILE_USER_NOT_FOUND", AdditionalErrorInformation = null, Type = "Profile" };
        public readonly ErrorCode FAILED_TO_CHANGE_PASSWORD = new ErrorCode { Code = "FAILED_TO_CHANGE_PASSWORD", Message = "OBROVIK_PLUGIN_PROFILE_FAILED_TO_CHANGE_PASSWORD", AdditionalErrorInformation = null, Type = "Profile" };
        public readonly ErrorCode INCORRECT_CURRENT_PASSWORD = new ErrorCode { Code = "INCORRECT_CURRENT_PASSWORD", Message = "OBROVIK_PLUGIN_PROFILE_INCORRECT_CURRENT_PASSWORD", AdditionalErrorInformation = null, Type = "Profile" };
        
        /// <summary>
        /// Covers empty as well as null input, while DATA_CANNOT_BE_NULL above names only the null
        /// case; when adding a code like this, keep Code and the Message suffix in step.
        /// </summary>
        public readonly ErrorCode DATA_CANNOT_BE_NULL_OR_EMPTY = new ErrorCode { Code = "DATA_CANNOT_BE_NULL_OR_EMPTY", Message = "OBROVIK_PLUGIN_PROFILE_DATA_CANNOT_BE_NULL_OR_EMPTY", AdditionalErrorInformation = null, Type = "Profile" };
    }

    public static class ProfilePluginErrorCodeExtension
    {
        /// <summary>
        /// Returns a fresh set on each call without touching ec, so anything changed on a returned
        /// code stays with that instance and never reaches later callers.
        /// </summary>
        public static ProfilePluginErrorCodes ProfilePlugin(this ErrorCodes ec)
        {
            return new ProfilePluginErrorCodes();
        }
    }
}
