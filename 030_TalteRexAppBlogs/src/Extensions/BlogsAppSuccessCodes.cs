/*
 * Defines the blog app's 13 success results, reached as a BlogsApp() extension on SuccessCodes.
 * They follow the error codes' scheme: Code is the field name, Message is that name prefixed with
 * "OBROVIK_APP_BLOGS_", and Type is "Blogs".
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Blogs
{
    public class BlogsAppSuccessCodes
    {
        /// <summary>
        /// Example: BLOGS_POSTS_LOADED has Code "BLOGS_POSTS_LOADED" and Message
        /// "OBROVIK_APP_BLOGS_BLOGS_POSTS_LOADED". The doubled BLOGS comes from prefixing a name
        /// that already starts with BLOGS.
        /// </summary>
        public readonly SuccessCode BLOGS_POSTS_LOADED             = new SuccessCode { Code = "BLOGS_POSTS_LOADED",             Message = "OBROVIK_APP_BLOGS_BLOGS_POSTS_LOADED",             Type = "Blogs" };
        public readonly SuccessCode BLOG_POST_CREATED              = new SuccessCode { Code = "BLOG_POST_CREATED",              Message = "OBROVIK_APP_BLOGS_BLOG_POST_CREATED",              Type = "Blogs" };
        public readonly SuccessCode BLOG_POST_UPDATED              = new SuccessCode { Code = "BLOG_POST_UPDATED",              Message = "OBROVIK_APP_BLOGS_BLOG_POST_UPDATED",              Type = "Blogs" };
        public readonly SuccessCode BLOG_POST_DELETED              = new SuccessCode { Code = "BLOG_POST_DELETED",              Message = "OBROVIK_APP_BLOGS_BLOG_POST_DELETED",              Type = "Blogs" };
        public readonly SuccessCode BLOG_CATEGORY_CREATED          = new SuccessCode { Code = "BLOG_CATEGORY_CREATED",          Message = "OBROVIK_APP_BLOGS_BLOG_CATEGORY_CREATED",          Type = "Blogs" };
        public readonly SuccessCode BLOG_CATEGORY_UPDATED          = new SuccessCode { Code = "BLOG_CATEGORY_UPDATED",          Message = "OBROVIK_APP_BLOGS_BLOG_CATEGORY_UPDATED",          Type = "Blogs" };
        /// <summary>
        /// Category and tag deletions report in the plural, in step with DeleteBlogCategoriesModel
        /// and DeleteBlogTagsModel, which carry lists of ids.
        /// </summary>
        public readonly SuccessCode BLOG_CATEGORIES_DELETED        = new SuccessCode { Code = "BLOG_CATEGORIES_DELETED",        Message = "OBROVIK_APP_BLOGS_BLOG_CATEGORIES_DELETED",        Type = "Blogs" };
        public readonly SuccessCode BLOG_TAG_CREATED               = new SuccessCode { Code = "BLOG_TAG_CREATED",               Message = "OBROVIK_APP_BLOGS_BLOG_TAG_CREATED",               Type = "Blogs" };
        public readonly SuccessCode BLOG_TAG_UPDATED               = new SuccessCode { Code = "BLOG_TAG_UPDATED",               Message = "OBROVIK_APP_BLOGS_BLOG_TAG_UPDATED",               Type = "Blogs" };
        public readonly SuccessCode BLOG_TAGS_DELETED              = new SuccessCode { Code = "BLOG_TAGS_DELETED",              Message = "OBROVIK_APP_BLOGS_BLOG_TAGS_DELETED",              Type = "Blogs" };
        public readonly SuccessCode BLOGS_SETTINGS_LOADED          = new SuccessCode { Code = "BLOGS_SETTINGS_LOADED",          Message = "OBROVIK_APP_BLOGS_BLOGS_SETTINGS_LOADED",          Type = "Blogs" };
        public readonly SuccessCode BLOGS_SETTINGS_UPDATED         = new SuccessCode { Code = "BLOGS_SETTINGS_UPDATED",         Message = "OBROVIK_APP_BLOGS_BLOGS_SETTINGS_UPDATED",         Type = "Blogs" };
        /// <summary>
        /// The one result named for the scheduled-publish job rather than for a load, create,
        /// update or delete step.
        /// </summary>
        public readonly SuccessCode SCHEDULED_PUBLISH_COMPLETED    = new SuccessCode { Code = "SCHEDULED_PUBLISH_COMPLETED",    Message = "OBROVIK_APP_BLOGS_SCHEDULED_PUBLISH_COMPLETED",    Type = "Blogs" };
    }

    public static class BlogsAppSuccessCodeExtension
    {
        /// <summary>
        /// Returns a fresh BlogsAppSuccessCodes per call, and nothing is kept between lookups.
        /// </summary>
        public static BlogsAppSuccessCodes BlogsApp(this SuccessCodes sc) => new BlogsAppSuccessCodes();
    }
}
