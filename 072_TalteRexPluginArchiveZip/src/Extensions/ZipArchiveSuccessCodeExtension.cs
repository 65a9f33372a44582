/*
 * Holds the zip archive plugin's success results, each pairing a Code with a Message key prefixed
 * by the plugin's name and the Type "Archive", exposed through an extension on SuccessCodes.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Plugin.Archive.Zip.Extensions;

public class ZipArchiveSuccessCodes
{
    public readonly SuccessCode ZIP_CREATED_SUCCESSFULLY = new()
    {
        Code = "ZIP_CREATED_SUCCESSFULLY",
        Message = "OBROVIK_PLUGIN_ARCHIVE_ZIP_ZIP_CREATED_SUCCESSFULLY",
        Type = "Archive"
    };
    public readonly SuccessCode ZIP_EXTRACTED_SUCCESSFULLY = new()
    {
        Code = "ZIP_EXTRACTED_SUCCESSFULLY",
        Message = "OBROVIK_PLUGIN_ARCHIVE_ZIP_ZIP_EXTRACTED_SUCCESSFULLY",
        Type = "Archive"
    };
    public readonly SuccessCode NO_STORAGE_FOUND = new()
    {
        Code = "NO_STORAGE_FOUND",
        Message = "OBROVIK_PLUGIN_ARCHIVE_ZIP_NO_STORAGE_FOUND",
        Type = "Archive"
    };
}

public static class ZipArchiveSuccessCodeExtension
{
    /// <summary>
    /// Does not use the extended SuccessCodes value; every call returns a new holder with its own
    /// SuccessCode instances.
    /// </summary>
    public static ZipArchiveSuccessCodes ZipArchive(this SuccessCodes sc)
    {
        return new ZipArchiveSuccessCodes();
    }
}
