/*
 * Listing filter of optional media type and text, plus SelectSettings, a public field created
 * non-null.
 */
using System;
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Media;

public class GetMediaModel
{
    public Guid? MediaType { get; set; }
    public string? FilterText { get; set; }

    public SelectSettings SelectSettings = new();
}
