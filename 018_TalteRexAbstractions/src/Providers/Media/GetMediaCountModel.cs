using System;

namespace TalteRex.Abstractions.Providers.Media;

/// <summary>
/// Count filter made of an optional media type Guid and optional filter text, both nullable.
/// </summary>
public class GetMediaCountModel
{
    public Guid? MediaType { get; set; }
    public string? FilterText { get; set; }
}
