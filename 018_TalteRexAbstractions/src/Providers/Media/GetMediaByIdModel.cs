/*
 * Carries only the Guid Id of the media item to fetch.
 */
using System;

namespace TalteRex.Abstractions.Providers.Media;

public class GetMediaByIdModel
{
    public Guid Id { get; set; }
}
