/*
 * Defines the success codes for media folder operations and reaches them through a MediaFolders()
 * extension on SuccessCodes. Each SuccessCode has the same shape as the error codes: Code is the
 * field name via nameof, Message is a fixed prefixed string, AdditionalSuccessInformation is null,
 * and Type is Media.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Provider.Media.Extensions
{
    public static class MediaFolderSuccessCodesExtension
    {
        /// <summary>
        /// Returns a new instance on every call. Since the codes are readonly instance fields, each
        /// call also constructs its own set of SuccessCode values.
        /// </summary>
        public static MediaFolderSuccessCodes MediaFolders(this SuccessCodes sc) => new();
    }

    /// <summary>
    /// Field names are unique within a class, so nameof keeps every Code in this class distinct.
    /// </summary>
    public class MediaFolderSuccessCodes
    {
        public readonly SuccessCode FOLDERS_LOADED = new()
        {
            Code = nameof(FOLDERS_LOADED),
            Message = "OBROVIK_PROVIDER_MEDIA_FOLDERS_LOADED",
            AdditionalSuccessInformation = null,
            Type = "Media"
        };
        public readonly SuccessCode FOLDER_PATH_LOADED = new()
        {
            Code = nameof(FOLDER_PATH_LOADED),
            Message = "OBROVIK_PROVIDER_MEDIA_FOLDER_PATH_LOADED",
            AdditionalSuccessInformation = null,
            Type = "Media"
        };
        public readonly SuccessCode FOLDER_CREATED = new()
        {
            Code = nameof(FOLDER_CREATED),
            Message = "OBROVIK_PROVIDER_MEDIA_FOLDER_CREATED",
            AdditionalSuccessInformation = null,
            Type = "Media"
        };
        public readonly SuccessCode FOLDER_RENAMED = new()
        {
            Code = nameof(FOLDER_RENAMED),
            Message = "OBROVIK_PROVIDER_MEDIA_FOLDER_RENAMED",
            AdditionalSuccessInformation = null,
            Type = "Media"
        };
        public readonly SuccessCode FOLDER_MOVED = new()
        {
            Code = nameof(FOLDER_MOVED),
            Message = "OBROVIK_PROVIDER_MEDIA_FOLDER_MOVED",
            AdditionalSuccessInformation = null,
            Type = "Media"
        };
        public readonly SuccessCode FOLDER_DELETED = new()
        {
            Code = nameof(FOLDER_DELETED),
            Message = "OBROVIK_PROVIDER_MEDIA_FOLDER_DELETED",
            AdditionalSuccessInformation = null,
            Type = "Media"
        };
        public readonly SuccessCode MEDIA_MOVED = new()
        {
            Code = nameof(MEDIA_MOVED),
            Message = "OBROVIK_PROVIDER_MEDIA_MEDIA_MOVED",
            AdditionalSuccessInformation = null,
            Type = "Media"
        };
        /// <summary>
        /// FOLDER_FAVORITE_UPDATED and FOLDER_COLOR_UPDATED are named for the same operations as
        /// FAVORITE_USER_REQUIRED and FOLDER_COLOR_NOT_VALID among the error codes.
        /// </summary>
        public readonly SuccessCode FOLDER_FAVORITE_UPDATED = new()
        {
            Code = nameof(FOLDER_FAVORITE_UPDATED),
            Message = "OBROVIK_PROVIDER_MEDIA_FOLDER_FAVORITE_UPDATED",
            AdditionalSuccessInformation = null,
            Type = "Media"
        };
        public readonly SuccessCode FOLDER_COLOR_UPDATED = new()
        {
            Code = nameof(FOLDER_COLOR_UPDATED),
            Message = "OBROVIK_PROVIDER_MEDIA_FOLDER_COLOR_UPDATED",
            AdditionalSuccessInformation = null,
            Type = "Media"
        };
    }
}
