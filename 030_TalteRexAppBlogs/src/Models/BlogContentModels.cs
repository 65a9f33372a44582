using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalteRex.App.Blogs.Models
{
    /// <summary>
    /// One section of a post's content. Fields other than those named here are kept as sent.
    /// </summary>
    public class BlogSection
    {
        public string? Node { get; set; }
        public BlogSectionData? Data { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Fields { get; set; }
    }

    public class BlogSectionData
    {
        /// <summary>Media id of an Image section; MediaUrl is resolved from it on save.</summary>
        public string? Media { get; set; }
        public string? MediaUrl { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Fields { get; set; }
    }

    public class BlogMetadata
    {
        /// <summary>Media ids; ImageUrl and ThumbUrl are resolved from them on save.</summary>
        public string? Image { get; set; }
        public string? ImageUrl { get; set; }
        public string? Thumb { get; set; }
        public string? ThumbUrl { get; set; }
        public BlogSeo? Seo { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Fields { get; set; }
    }

    public class BlogSeo
    {
        /// <summary>Media id; OgImageUrl is resolved from it on save.</summary>
        public string? OgImage { get; set; }
        public string? OgImageUrl { get; set; }

        [JsonExtensionData]
        public Dictionary<string, JsonElement>? Fields { get; set; }
    }
}
