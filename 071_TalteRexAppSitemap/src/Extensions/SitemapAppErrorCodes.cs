/*
 * Sitemap app error codes, reached through ErrorCodes.SitemapApp(). Every one is typed Sitemap,
 * and each Code is the field name without its OBROVIK_APP_SITEMAP_ prefix while Message keeps the
 * full name, so a short Code such as NOT_FOUND says nothing of the app and only Message or Type
 * does.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Sitemap.Extensions
{
    public class SitemapAppErrorCodes
    {
        /// <summary>
        /// Fields are in alphabetical order and built with the parameterless constructor, unlike
        /// the records app codes.
        /// </summary>
        public readonly ErrorCode OBROVIK_APP_SITEMAP_COLLECTION_NOT_READY = new ErrorCode { Code = "COLLECTION_NOT_READY", Message = "OBROVIK_APP_SITEMAP_COLLECTION_NOT_READY", Type = "Sitemap" };
        public readonly ErrorCode OBROVIK_APP_SITEMAP_INVALID_BASE_URL     = new ErrorCode { Code = "INVALID_BASE_URL",     Message = "OBROVIK_APP_SITEMAP_INVALID_BASE_URL",     Type = "Sitemap" };
        public readonly ErrorCode OBROVIK_APP_SITEMAP_INVALID_PRIORITY     = new ErrorCode { Code = "INVALID_PRIORITY",     Message = "OBROVIK_APP_SITEMAP_INVALID_PRIORITY",     Type = "Sitemap" };
        public readonly ErrorCode OBROVIK_APP_SITEMAP_INVALID_REQUEST_DATA = new ErrorCode { Code = "INVALID_REQUEST_DATA", Message = "OBROVIK_APP_SITEMAP_INVALID_REQUEST_DATA", Type = "Sitemap" };
        public readonly ErrorCode OBROVIK_APP_SITEMAP_INVALID_URL          = new ErrorCode { Code = "INVALID_URL",          Message = "OBROVIK_APP_SITEMAP_INVALID_URL",          Type = "Sitemap" };
        public readonly ErrorCode OBROVIK_APP_SITEMAP_NAME_REQUIRED        = new ErrorCode { Code = "NAME_REQUIRED",        Message = "OBROVIK_APP_SITEMAP_NAME_REQUIRED",        Type = "Sitemap" };
        public readonly ErrorCode OBROVIK_APP_SITEMAP_NOT_FOUND            = new ErrorCode { Code = "NOT_FOUND",            Message = "OBROVIK_APP_SITEMAP_NOT_FOUND",            Type = "Sitemap" };
        public readonly ErrorCode OBROVIK_APP_SITEMAP_URLS_REQUIRED        = new ErrorCode { Code = "URLS_REQUIRED",        Message = "OBROVIK_APP_SITEMAP_URLS_REQUIRED",        Type = "Sitemap" };
    }

    public static class SitemapAppErrorCodeExtension
    {
        /// <summary>
        /// A new instance per call, so code objects are never shared between callers.
        /// </summary>
        public static SitemapAppErrorCodes SitemapApp(this ErrorCodes ec) => new SitemapAppErrorCodes();
    }
}
