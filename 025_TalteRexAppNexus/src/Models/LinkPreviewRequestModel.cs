/*
 * Carries the one optional URL a link preview is requested for.
 */
namespace TalteRex.App.Nexus.Models;

public class LinkPreviewRequestModel
{
    public string? Url { get; set; }
}
