/*
 * Carries only the Guid Id of the media item to download.
 */
using System;

namespace TalteRex.Abstractions.Providers.Media;

public class DownloadMediaModel
{
    public Guid Id { get; set; }
}
