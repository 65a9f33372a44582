/*
 * Upload metadata without the files themselves; unlike MediaUploadRequest it has an optional
 * MediaId, and MediaType starts null instead of Guid.Empty.
 */
using System;

namespace TalteRex.Abstractions.Providers.Media;

public class UploadMediaModel
{
    public Guid? MediaId { get; set; }
    public string? FileName { get; set; }
    public string? Path { get; set; }
    public string? MediaSource { get; set; }
    public Guid? MediaType { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Caption { get; set; }
}
