namespace TalteRex.App.Sitemap.Models
{
    /// <summary>
    /// One &lt;url&gt; of a sitemap; ChangeFreq and Priority fall back to the request's defaults.
    /// </summary>
    public class SitemapUrlEntryModel
    {
        public string Loc { get; set; } = string.Empty;
        public string? ChangeFreq { get; set; }
        public string? Priority { get; set; }
    }

    /// <summary>
    /// What a sitemap is built from: UrlEntries when given, else the plain Urls.
    /// </summary>
    public class SitemapBuildRequestModel
    {
        public string? BaseUrl { get; set; }
        public List<string> Urls { get; set; } = new();
        public List<SitemapUrlEntryModel>? UrlEntries { get; set; }
        public string? ChangeFreq { get; set; }
        public string? Priority { get; set; }
    }

    public class GenerateSitemapRequestModel : SitemapBuildRequestModel
    {
    }

    public class CreateSitemapRequestModel : SitemapBuildRequestModel
    {
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
        public string? FileName { get; set; }
        public string? Status { get; set; }
        public string? Source { get; set; }
    }

    public class UpdateSitemapRequestModel : CreateSitemapRequestModel
    {
        public Guid Id { get; set; }
    }

    public class GetSitemapsRequestModel
    {
        public string? Status { get; set; }
    }

    public class DeleteSitemapRequestModel
    {
        public Guid Id { get; set; }
    }
}
