/*
 * Declares the sitemap app's five operations, each taking an untyped request object and
 * asynchronously returning an APIResult.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Sitemap.Interfaces
{
    public interface ISitemapApp
    {
        Task<APIResult> GenerateSitemap(object obj);
        Task<APIResult> GetSitemaps(object obj);
        Task<APIResult> CreateSitemap(object obj);
        Task<APIResult> UpdateSitemap(object obj);
        Task<APIResult> DeleteSitemap(object obj);
    }
}
