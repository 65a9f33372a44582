/*
 * Defines the error codes for media folder operations and reaches them through a MediaFolders()
 * extension on ErrorCodes. Every field follows one pattern: Code comes from nameof of the field,
 * Message is a fixed uppercase string with a shared prefix, AdditionalErrorInformation starts as
 * null, and Type is Media. The fields are readonly instance fields, so the values exist only on an
 * instance, and each extension call builds its own set.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.Media.Extensions
{
    public static class MediaFolderErrorCodesExtension
    {
        /// <summary>
        /// SuccessCodes has an extension with the same name, MediaFolders(); C# picks between the
        /// two by the receiver type, ErrorCodes or SuccessCodes.
        /// </summary>
        public static MediaFolderErrorCodes MediaFolders(this ErrorCodes ec) => new();
    }

    /// <summary>
    /// To add a code, copy the initializer pattern. Because Code uses nameof, renaming a field also
    /// changes the Code string that field carries.
    /// </summary>
    public class MediaFolderErrorCodes
    {
        public readonly ErrorCode FOLDER_NOT_FOUND = new()
        {
            Code = nameof(FOLDER_NOT_FOUND),
            Message = "OBROVIK_PROVIDER_MEDIA_FOLDER_NOT_FOUND",
            AdditionalErrorInformation = null,
            Type = "Media"
        };
        public readonly ErrorCode FOLDER_NAME_REQUIRED = new()
        {
            Code = nameof(FOLDER_NAME_REQUIRED),
            Message = "OBROVIK_PROVIDER_MEDIA_FOLDER_NAME_REQUIRED",
            AdditionalErrorInformation = null,
            Type = "Media"
        };
        public readonly ErrorCode FOLDER_NAME_TOO_LONG = new()
        {
            Code = nameof(FOLDER_NAME_TOO_LONG),
            Message = "OBROVIK_PROVIDER_MEDIA_FOLDER_NAME_TOO_LONG",
            AdditionalErrorInformation = null,
            Type = "Media"
        };
        public readonly ErrorCode FOLDER_NAME_ALREADY_EXISTS = new()
        {
            Code = nameof(FOLDER_NAME_ALREADY_EXISTS),
            Message = "OBROVIK_PROVIDER_MEDIA_FOLDER_NAME_ALREADY_EXISTS",
            AdditionalErrorInformation = null,
            Type = "Media"
        };
        public readonly ErrorCode FOLDER_NOT_EMPTY = new()
        {
            Code = nameof(FOLDER_NOT_EMPTY),
            Message = "OBROVIK_PROVIDER_MEDIA_FOLDER_NOT_EMPTY",
            AdditionalErrorInformation = null,
            Type = "Media"
        };
        public readonly ErrorCode FOLDER_MOVE_NOT_ALLOWED = new()
        {
            Code = nameof(FOLDER_MOVE_NOT_ALLOWED),
            Message = "OBROVIK_PROVIDER_MEDIA_FOLDER_MOVE_NOT_ALLOWED",
            AdditionalErrorInformation = null,
            Type = "Media"
        };
        /// <summary>
        /// NO_MEDIA_SELECTED and MEDIA_MOVE_FAILED name media rather than folders, yet they sit in
        /// this class, so they are also reached through MediaFolders().
        /// </summary>
        public readonly ErrorCode NO_MEDIA_SELECTED = new()
        {
            Code = nameof(NO_MEDIA_SELECTED),
            Message = "OBROVIK_PROVIDER_MEDIA_NO_MEDIA_SELECTED",
            AdditionalErrorInformation = null,
            Type = "Media"
        };
        public readonly ErrorCode MEDIA_MOVE_FAILED = new()
        {
            Code = nameof(MEDIA_MOVE_FAILED),
            Message = "OBROVIK_PROVIDER_MEDIA_MEDIA_MOVE_FAILED",
            AdditionalErrorInformation = null,
            Type = "Media"
        };
        public readonly ErrorCode FOLDER_COLOR_NOT_VALID = new()
        {
            Code = nameof(FOLDER_COLOR_NOT_VALID),
            Message = "OBROVIK_PROVIDER_MEDIA_FOLDER_COLOR_NOT_VALID",
            AdditionalErrorInformation = null,
            Type = "Media"
        };
        public readonly ErrorCode FAVORITE_USER_REQUIRED = new()
        {
            Code = nameof(FAVORITE_USER_REQUIRED),
            Message = "OBROVIK_PROVIDER_MEDIA_FAVORITE_USER_REQUIRED",
            AdditionalErrorInformation = null,
            Type = "Media"
        };
    }
}
