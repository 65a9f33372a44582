/*
 * Defines the media success codes as SuccessCode values and exposes them through a Media()
 * extension on SuccessCodes, so each call yields a fresh MediaSuccessCodes with its own
 * SuccessCode objects.
 */
using System;

namespace TalteRex.Abstractions.Core;

public class MediaSuccessCodes
{
    /// <summary>
    /// As in every entry here, Code and Message both hold the entry's name,
    /// AdditionalSuccessInformation stays null and Type is "Media".
    /// </summary>
    public readonly SuccessCode MEDIA_LOADED = new()
    {
        Code = "MEDIA_LOADED",
        Message = "MEDIA_LOADED",
        AdditionalSuccessInformation = null,
        Type = "Media"
    };

    public readonly SuccessCode DATA_LOADED = new()
    {
        Code = "DATA_LOADED",
        Message = "DATA_LOADED",
        AdditionalSuccessInformation = null,
        Type = "Media"
    };

    public readonly SuccessCode MEDIA_COUNT_LOADED = new()
    {
        Code = "MEDIA_COUNT_LOADED",
        Message = "MEDIA_COUNT_LOADED",
        AdditionalSuccessInformation = null,
        Type = "Media"
    };

    /// <summary>
    /// NOTHING_FOUND is a success code rather than an error, so an empty lookup can be reported as
    /// a successful result.
    /// </summary>
    public readonly SuccessCode NOTHING_FOUND = new()
    {
        Code = "NOTHING_FOUND",
        Message = "NOTHING_FOUND",
        AdditionalSuccessInformation = null,
        Type = "Media"
    };

    public readonly SuccessCode MEDIA_UPDATED = new()
    {
        Code = "MEDIA_UPDATED",
        Message = "MEDIA_UPDATED",
        AdditionalSuccessInformation = null,
        Type = "Media"
    };

    public readonly SuccessCode MEDIA_CREATED = new()
    {
        Code = "MEDIA_CREATED",
        Message = "MEDIA_CREATED",
        AdditionalSuccessInformation = null,
        Type = "Media"
    };

    public readonly SuccessCode MEDIA_DELETED = new()
    {
        Code = "MEDIA_DELETED",
        Message = "MEDIA_DELETED",
        AdditionalSuccessInformation = null,
        Type = "Media"
    };

    public readonly SuccessCode MEDIA_STORAGE_INFO_LOADED = new()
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
    /// The SuccessCodes argument is ignored; the extension form only lets callers reach the codes
    /// as sc.Media().
    /// </summary>
    public static MediaSuccessCodes Media(this SuccessCodes sc)
    {
        return new MediaSuccessCodes();
    }
}
