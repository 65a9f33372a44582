/*
 * Inputs for creating and extracting archives; an extract request may carry bytes, a URL, an
 * archive path or a storage id.
 */
using TalteRex.Abstractions.Core;
using System;

namespace TalteRex.Abstractions.Providers.Archive
{
    public class ArchiveCreateRequestModel
    {
        public string? Path { get; set; }
        public string? FileName { get; set; }
    }

    public class ArchiveExtractRequestModel
    {
        /// <summary>
        /// Stays true unless the caller explicitly sets it to false.
        /// </summary>
        public bool OverwriteFiles { get; set; } = true;
        public byte[]? Bytes { get; set; }
        public string? Url { get; set; }
        public string? ArchivePath { get; set; }
        public string? OutputPathName { get; set; }
        public OutputPathPrefix? OutputPathPrefix { get; set; }
        public Guid? StorageId { get; set; }
    }
}
