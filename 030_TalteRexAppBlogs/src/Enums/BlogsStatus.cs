using System.Text.Json.Serialization;

namespace TalteRex.App.Blogs.Enums
{
    /// <summary>
    /// A post's status; stored and sent by name (e.g. "Published").
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum BlogsStatus
    {
        Draft,
        Published,
        Scheduled
    }
}
