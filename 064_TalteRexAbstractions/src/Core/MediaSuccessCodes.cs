/*
 * Defines the media success codes and a SuccessCodes extension for reaching them, used as
 * sc.Media().MEDIA_LOADED. Each code is a readonly instance field, not static. Every call to
 * Media() therefore builds a new set of eight SuccessCode values, each distinct from those of any
 * other call. Each entry uses its own field name for both Code and Message, leaves
 * AdditionalSuccessInformation null and sets Type to "Media".
 */
using System;

namespace TalteRex.Abstractions.Core
{

    public class MediaSuccessCodes
    {

        /// <summary>
        /// The pattern repeats below. Code and Message both hold the field's name,
        /// AdditionalSuccessInformation stays null and Type is "Media".
        /// </summary>
        public readonly SuccessCode MEDIA_LOADED = new SuccessCode()
        {
            Code = "MEDIA_LOADED",
            Message = "MEDIA_LOADED",
            AdditionalSuccessInformation = null,
            Type = "Media"
        };

        public readonly SuccessCode DATA_LOADED = new SuccessCode()
        {
            Code = "DATA_LOADED",
            Message = "DATA_LOADED",
            AdditionalSuccessInformation = null,
            Type = "Media"
        };

        public readonly SuccessCode MEDIA_COUNT_LOADED = new SuccessCode()
        {
            Code = "MEDIA_COUNT_LOADED",
            Message = "MEDIA_COUNT_LOADED",
            AdditionalSuccessInformation = null,
            Type = "Media"
        };

        /// <summary>
        /// An empty lookup is classed with the success codes here, not with errors.
        /// </summary>
        public readonly SuccessCode NOTHING_FOUND = new SuccessCode()
        {
            Code = "NOTHING_FOUND",
            Message = "NOTHING_FOUND",
            AdditionalSuccessInformation = null,
            Type = "Media"
        };

        public readonly SuccessCode MEDIA_UPDATED = new SuccessCode()
        {
            Code = "MEDIA_UPDATED",
            Message = "MEDIA_UPDATED",
            AdditionalSuccessInformation = null,
            Type = "Media"
        };

        public readonly SuccessCode MEDIA_CREATED = new SuccessCode()
        {
            Code = "MEDIA_CREATED",
            Message = "MEDIA_CREATED",
            AdditionalSuccessInformation = null,
            Type = "Media"
        };

        public readonly SuccessCode MEDIA_DELETED = new SuccessCode()
        {
            Code = "MEDIA_DELETED",
            Message = "MEDIA_DELETED",
            AdditionalSuccessInformation = null,
            Type = "Media"
        };

        public readonly SuccessCode MEDIA_STORAGE_INFO_LOADED = new SuccessCode()
        {
            Code = "MEDIA_STORAGE_INFO_LOADED",
            Message = "MEDIA_STORAGE_INFO_LOADED",
            AdditionalSuccessInformation = null,
            Type = "Media"
        };

    }

    public static class MediaSuccessCodeExtension
    {
        /// <summary>
        /// Allocates a new MediaSuccessCodes on each call, so a caller that needs several codes can
        /// keep one instance and read them from it.
        /// </summary>
        public static MediaSuccessCodes Media(this SuccessCodes sc) => new MediaSuccessCodes();
    }

}
