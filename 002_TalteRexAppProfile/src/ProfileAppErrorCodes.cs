/*
 * Declares the profile module's error codes as ErrorCode values and exposes them through a
 * ProfileApp extension on the shared ErrorCodes registry. Every entry follows one shape: Code
 * repeats the field name, Message is that code with the OBROVIK_APP_PROFILE_ prefix,
 * AdditionalErrorInformation starts null and Type is Profile. A new entry should keep this shape
 * so that its Message shares a prefix with the action identifiers.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Profile
{
    #region App Error Codes
    public class ProfileAppErrorCodes
    {
        /// <summary>
        /// This is distinct from DATA_CANNOT_BE_NULL_OR_EMPTY at the end of the class: the two
        /// carry different Code strings, so a caller that matches on Code treats them as separate
        /// errors.
        /// </summary>
        public readonly ErrorCode DATA_CANNOT_BE_NULL = new()
        {
            Code = "DATA_CANNOT_BE_NULL",
            Message = "OBROVIK_APP_PROFILE_DATA_CANNOT_BE_NULL",
            AdditionalErrorInformation = null,
            Type = "Profile"
        };
        
        /// <summary>
        /// For example, this entry yields Code USERNAME_TOO_SHORT and Message
        /// OBROVIK_APP_PROFILE_USERNAME_TOO_SHORT. No minimum length is defined in this class, which
        /// only names the outcome.
        /// </summary>
        public readonly ErrorCode USERNAME_TOO_SHORT = new()
        {
            Code = "USERNAME_TOO_SHORT",
            Message = "OBROVIK_APP_PROFILE_USERNAME_TOO_SHORT",
            AdditionalErrorInformation = null,
            Type = "Profile"
        };

        public readonly ErrorCode USERNAME_INVALID = new()
        {
            Code = "USERNAME_INVALID",
            Message = "OBROVIK_APP_PROFILE_USERNAME_INVALID",
            AdditionalErrorInformation = null,
            Type = "Profile"
        };

        public readonly ErrorCode USERNAME_ALREADY_EXISTS = new()
        {
            Code = "USERNAME_ALREADY_EXISTS",
            Message = "OBROVIK_APP_PROFILE_USERNAME_ALREADY_EXISTS",
            AdditionalErrorInformation = null,
            Type = "Profile"
        };

        public readonly ErrorCode FULLNAME_REQUIRED = new()
        {
            Code = "FULLNAME_REQUIRED",
            Message = "OBROVIK_APP_PROFILE_FULLNAME_REQUIRED",
            AdditionalErrorInformation = null,
            Type = "Profile"
        };

        public readonly ErrorCode FULLNAME_TOO_LONG = new()
        {
            Code = "FULLNAME_TOO_LONG",
            Message = "OBROVIK_APP_PROFILE_FULLNAME_TOO_LONG",
            AdditionalErrorInformation = null,
            Type = "Profile"
        };

        public readonly ErrorCode PROFILE_PICTURE_NOT_FOUND = new()
        {
            Code = "PROFILE_PICTURE_NOT_FOUND",
            Message = "OBROVIK_APP_PROFILE_PROFILE_PICTURE_NOT_FOUND",
            AdditionalErrorInformation = null,
            Type = "Profile"
        };

        public readonly ErrorCode COVER_PHOTO_NOT_FOUND = new()
        {
            Code = "COVER_PHOTO_NOT_FOUND",
            Message = "OBROVIK_APP_PROFILE_COVER_PHOTO_NOT_FOUND",
            AdditionalErrorInformation = null,
            Type = "Profile"
        };
        /// <summary>
        /// This entry pairs with ROLES_FOUND among the success codes, just as the picture and
        /// cover-photo entries pair with PROFILE_PICTURE_FOUND and COVER_PHOTO_FOUND.
        /// </summary>
        public readonly ErrorCode ROLES_NOT_FOUND = new()
        {
            Code = "ROLES_NOT_FOUND",
            Message = "OBROVIK_APP_PROFILE_ROLES_NOT_FOUND",
            AdditionalErrorInformation = null,
            Type = "Profile"
        };

        public readonly ErrorCode USER_NOT_FOUND = new()
        {
            Code = "USER_NOT_FOUND",
            Message = "OBROVIK_APP_PROFILE_USER_NOT_FOUND",
            AdditionalErrorInformation = null,
            Type = "Profile"
        };

        public readonly ErrorCode FAILED_TO_CHANGE_PASSWORD = new()
        {
            Code = "FAILED_TO_CHANGE_PASSWORD",
            Message = "OBROVIK_APP_PROFILE_FAILED_TO_CHANGE_PASSWORD",
            AdditionalErrorInformation = null,
            Type = "Profile"
        };

        public readonly ErrorCode INCORRECT_CURRENT_PASSWORD = new()
        {
            Code = "INCORRECT_CURRENT_PASSWORD",
            Message = "OBROVIK_APP_PROFILE_INCORRECT_CURRENT_PASSWORD",
            AdditionalErrorInformation = null,
            Type = "Profile"
        };

        public readonly ErrorCode DATA_CANNOT_BE_NULL_OR_EMPTY = new()
        {
            Code = "DATA_CANNOT_BE_NULL_OR_EMPTY",
            Message = "OBROVIK_APP_PROFILE_DATA_CANNOT_BE_NULL_OR_EMPTY",
            AdditionalErrorInformation = null,
            Type = "Profile"
        };
    }

    public static class ProfileAppErrorCodeExtension
    {
        /// <summary>
        /// Each call constructs a new ProfileAppErrorCodes, so every initializer runs again and
        /// yields ErrorCode values not shared with earlier calls. readonly only fixes which value
        /// each field holds. The name ProfileApp is shared with the success-code extension, and the
        /// receiver type, ErrorCodes or SuccessCodes, decides which one binds.
        /// </summary>
        public static ProfileAppErrorCodes ProfileApp(this ErrorCodes ec) => new();
    }
    #endregion
}
