/*
 * Upload input with one form file or a list, plus path, source and descriptive text; MediaType
 * starts as Guid.Empty rather than null.
 */
using System;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Abstractions.Providers.Media;

public class MediaUploadRequest
{
    public string? FileName { get; set; }
    public IFormFile? FormFile { get; set; }
    public List<IFormFile>? FormFiles { get; set; }
    public string? Path { get; set; }
    public string? MediaSource { get; set; }
    public Guid? MediaType { get; set; } = Guid.Empty;
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Caption { get; set; }
}
