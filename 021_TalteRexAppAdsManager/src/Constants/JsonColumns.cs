/*
 * Names the stored columns whose text holds JSON to be parsed into objects for responses.
 */
namespace TalteRex.App.AdsManager.Constants;

/// <summary>
/// Columns whose value is a JSON string and must be expanded to a real object before
/// the response leaves the server.
/// </summary>
public static class JsonColumns
{
    /// <summary>
    /// The case-insensitive comparer means "metrics" and "METRICS" both match "Metrics".
    /// </summary>
    public static readonly HashSet<string> All = new(StringComparer.OrdinalIgnoreCase)
    {
        "Actions", "Metrics", "AiRecommendations",
        "Countries", "Regions", "Cities", "Interests", "Placements",
        "Utm", "ReviewFeedback", "Payload", "Before", "After",
        "MediaIds", "Delivery", "Draft", "Languages"
    };
}
