/*
 * Holds a file outcome as an APIResult, a URL with optional expiry, or raw bytes; FileName
 * defaults to empty, everything else to null.
 */
using System;
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Media;

public class FileContentResult
{
    public APIResult? APIResult { get; set; }
    public string? UrlResult { get; set; }
    public byte[]? BytesResult { get; set; }
    public string? FileName { get; set; } = "";
    public string? ContentType { get; set; }
    public DateTimeOffset? UrlExpiresAt { get; set; }
}
