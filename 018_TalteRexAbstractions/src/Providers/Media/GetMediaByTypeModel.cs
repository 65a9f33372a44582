/*
 * Carries one media type name as a string, empty rather than null by default.
 */
namespace TalteRex.Abstractions.Providers.Media;

public class GetMediaByTypeModel
{
    public string MediaType { get; set; } = "";
}
