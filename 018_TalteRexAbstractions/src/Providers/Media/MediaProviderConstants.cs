/*
 * Holds the names Media, MediaTypes and Settings as compile-time string constants.
 */
namespace TalteRex.Abstractions.Providers.Media;

public class MediaProviderConstants
{
    public const string Media = "Media";
    public const string MediaTypes = "MediaTypes";
    public const string Settings = "Settings";
}
