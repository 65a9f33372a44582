/*
 * Groups the sitemap app's success results as read-only SuccessCode values, each with a short
 * Code, a Message key with a common prefix and the shared Type "Sitemap", reached through an
 * extension method on SuccessCodes.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Sitemap.Extensions
{
    public class SitemapAppSuccessCodes
    {
        public readonly SuccessCode OBROVIK_APP_SITEMAP_DELETED              = new SuccessCode { Code = "DELETED",              Message = "OBROVIK_APP_SITEMAP_DELETED",              Type = "Sitemap" };
        public readonly SuccessCode OBROVIK_APP_SITEMAP_GENERATED            = new SuccessCode { Code = "GENERATED",            Message = "OBROVIK_APP_SITEMAP_GENERATED",            Type = "Sitemap" };
        public readonly SuccessCode OBROVIK_APP_SITEMAP_LOADED               = new SuccessCode { Code = "LOADED",               Message = "OBROVIK_APP_SITEMAP_LOADED",               Type = "Sitemap" };
        public readonly SuccessCode OBROVIK_APP_SITEMAP_SAVED                = new SuccessCode { Code = "SAVED",                Message = "OBROVIK_APP_SITEMAP_SAVED",                Type = "Sitemap" };
        public readonly SuccessCode OBROVIK_APP_SITEMAP_UPDATED              = new SuccessCode { Code = "UPDATED",              Message = "OBROVIK_APP_SITEMAP_UPDATED",              Type = "Sitemap" };
    }

    public static class SitemapAppSuccessCodeExtension
    {
        /// <summary>
        /// Ignores the SuccessCodes value it extends and builds a new holder on every call, so each
        /// access creates fresh SuccessCode objects; callers read a single field, for example
        /// SitemapApp().OBROVIK_APP_SITEMAP_SAVED.
        /// </summary>
        public static SitemapAppSuccessCodes SitemapApp(this SuccessCodes sc) => new SitemapAppSuccessCodes();
    }
}
