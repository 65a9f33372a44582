namespace TalteRex.Abstractions.Providers.Media;

/// <summary>
/// Carries a list of media type strings; the list itself may be null.
/// </summary>
public class GetMediaByTypesModel
{
    public List<string>? MediaTypes { get; set; }
}
