/*
 * Request and answer of a lead's conversion event.
 */
namespace TalteRex.App.MetaAds;

public class MetaAdsAppSendConversionEventModel
{
    public string? Project { get; set; }
    public string? LeadId { get; set; }
    public string? EventName { get; set; }
}

public class MetaAdsAppConversionEventResultModel
{
    public Dictionary<string, object?>? Result { get; set; }
}
