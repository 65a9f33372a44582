/*
 * Adds Archive() on ProviderActions, returning a new holder of archive action names on each call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Archive
{
    public class ArchiveProviderActions
    {
        public string CreateArchive = "OBROVIK_PROVIDER_ARCHIVE_CREATE_ARCHIVE";
        /// <summary>
        /// ArchiveExtractRequestModel has one input field for each of the four extract actions:
        /// ArchivePath, Bytes, Url and StorageId.
        /// </summary>
        public string ExtractByPath = "OBROVIK_PROVIDER_ARCHIVE_EXTRACT_BY_PATH";
        public string ExtractByBytes = "OBROVIK_PROVIDER_ARCHIVE_EXTRACT_BY_BYTES";
        public string ExtractByUrl = "OBROVIK_PROVIDER_ARCHIVE_EXTRACT_BY_URL";
        public string ExtractUsingStorage = "OBROVIK_PROVIDER_ARCHIVE_EXTRACT_USING_STORAGE";
    }

    public static class ArchiveProviderActionsExtension
    {
        public static ArchiveProviderActions Archive(this ProviderActions ev)
        {
            return new ArchiveProviderActions();
        }
    }
}
