/*
 * Defines the ZIP plugin's error codes and attaches them to the shared ErrorCodes object through
 * an extension method. Each code is an ErrorCode with a Code, a Message key, a null
 * AdditionalErrorInformation and the type "Archive". Callers write
 * ErrorCodes.Get().ZipArchive().SOME_CODE.GetAPIResult(), so the plugin reaches its own codes
 * through the same chain it uses for core codes.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Archive.Zip.Extensions;

/// <summary>
/// The codes are instance fields, not constants, so every ZipArchiveErrorCodes object builds its
/// own set of ErrorCode objects. Readonly stops a field from being reassigned, but it does not
/// freeze the ErrorCode the field points to.
/// </summary>
public class ZipArchiveErrorCodes
{
    public readonly ErrorCode ARCHIVE_PATH_CANNOT_BE_NULL_OR_EMPTY = new()
    {
        Code = "ARCHIVE_PATH_CANNOT_BE_NULL_OR_EMPTY",
        Message = "OBROVIK_PLUGIN_ARCHIVE_ZIP_ARCHIVE_PATH_CANNOT_BE_NULL_OR_EMPTY",
        AdditionalErrorInformation = null,
        Type = "Archive"
    };
    public readonly ErrorCode DESTINATION_CANNOT_BE_NULL_OR_EMPTY = new()
    {
        Code = "DESTINATION_CANNOT_BE_NULL_OR_EMPTY",
        Message = "OBROVIK_PLUGIN_ARCHIVE_ZIP_DESTINATION_CANNOT_BE_NULL_OR_EMPTY",
        AdditionalErrorInformation = null,
        Type = "Archive"
    };


    public readonly ErrorCode OUTPUT_PATH_CANNOT_BE_NULL_OR_EMPTY = new()
    {
        Code = "OUTPUT_PATH_CANNOT_BE_NULL_OR_EMPTY",
        Message = "OBROVIK_PLUGIN_ARCHIVE_ZIP_OUTPUT_PATH_CANNOT_BE_NULL_OR_EMPTY",
        AdditionalErrorInformation = null,
        Type = "Archive"
    };

    public readonly ErrorCode OUTPUT_PATH_ABSOLUTE_REQUIRED = new()
    {
        Code = "OUTPUT_PATH_ABSOLUTE_REQUIRED",
        Message = "OBROVIK_PLUGIN_ARCHIVE_ZIP_OUTPUT_PATH_ABSOLUTE_REQUIRED",
        AdditionalErrorInformation = null,
        Type = "Archive"
    };

    public readonly ErrorCode INVALID_OUTPUT_PATH_PREFIX = new()
    {
        Code = "INVALID_OUTPUT_PATH_PREFIX",
        Message = "OBROVIK_PLUGIN_ARCHIVE_ZIP_INVALID_OUTPUT_PATH_PREFIX",
        AdditionalErrorInformation = null,
        Type = "Archive"
    };

    public readonly ErrorCode URL_CANNOT_BE_NULL_OR_EMPTY = new()
    {
        Code = "URL_CANNOT_BE_NULL_OR_EMPTY",
        Message = "OBROVIK_PLUGIN_ARCHIVE_ZIP_URL_CANNOT_BE_NULL_OR_EMPTY",
        AdditionalErrorInformation = null,
        Type = "Archive"
    };
    public readonly ErrorCode BYTES_ARRAY_CANNOT_BE_NULL_OR_EMPTY = new()
    {
        Code = "BYTES_ARRAY_CANNOT_BE_NULL_OR_EMPTY",
        Message = "OBROVIK_PLUGIN_ARCHIVE_ZIP_BYTES_ARRAY_CANNOT_BE_NULL_OR_EMPTY",
        AdditionalErrorInformation = null,
        Type = "Archive"
    };
    /// <summary>
    /// EXTRACTION_FAILED is returned by ExtractUsingStorage when a media record has a source that
    /// no branch handles. ZIP_EXTRACTION_FAILED is returned when the storage extractor reports
    /// false.
    /// </summary>
    public readonly ErrorCode EXTRACTION_FAILED = new()
    {
        Code = "EXTRACTION_FAILED",
        Message = "OBROVIK_PLUGIN_ARCHIVE_ZIP_EXTRACTION_FAILED",
        AdditionalErrorInformation = null,
        Type = "Archive"
    };
    public readonly ErrorCode INVALID_PLUGIN = new()
    {
        Code = "INVALID_PLUGIN",
        Message = "OBROVIK_PLUGIN_ARCHIVE_ZIP_INVALID_PLUGIN",
        AdditionalErrorInformation = null,
        Type = "Archive"
    };
    public readonly ErrorCode ZIP_EXTRACTION_FAILED = new()
    {
        Code = "ZIP_EXTRACTION_FAILED",
        Message = "OBROVIK_PLUGIN_ARCHIVE_ZIP_ZIP_EXTRACTION_FAILED",
        AdditionalErrorInformation = null,
        Type = "Archive"
    };
}


public static class ZipArchiveErrorCodeExtension
{
    /// <summary>
    /// The ErrorCodes argument is ignored and a new set is built on each call, so two calls return
    /// distinct objects.
    /// </summary>
    public static ZipArchiveErrorCodes ZipArchive(this ErrorCodes ec)
    {
        return new ZipArchiveErrorCodes();
    }
}
