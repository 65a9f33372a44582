/*
 * Carries only the Guid Id of the media item to delete.
 */
using System;

namespace TalteRex.Abstractions.Providers.Media;

public class DeleteMediaModel
{
    public Guid Id { get; set; }
}
