/*
 * Carries only the Guid Id of the media item whose URL is wanted.
 */
using System;

namespace TalteRex.Abstractions.Providers.Media;

public class GetMediaUrlByIdModel
{
    public Guid Id { get; set; }
}
