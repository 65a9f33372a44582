/*
 * Carries one Media string, empty by default, for a download URL lookup.
 */
namespace TalteRex.Abstractions.Providers.Media;

public class GetDownloadUrlModel
{
    public string Media { get; set; } = "";
}
