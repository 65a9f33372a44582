/*
 * Defines the blog app's 19 error results and reaches them through a BlogsApp() extension on
 * ErrorCodes. Each one's Code is the bare field name, its Message is that name prefixed with
 * "OBROVIK_APP_BLOGS_", and its Type is "Blogs". The codes fall into groups for request data,
 * posts, categories, tags, settings and scheduling. Posts, categories and tags each have conflict
 * codes plus creation, update and deletion failures.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Blogs
{
    public class BlogsAppErrorCodes
    {
        /// <summary>
        /// Example: DATA_NOT_VALID has Code "DATA_NOT_VALID" and Message
        /// "OBROVIK_APP_BLOGS_DATA_NOT_VALID". Since the Code carries no app prefix, Type and
        /// Message are what mark it as a blog code.
        /// </summary>
        public readonly ErrorCode DATA_NOT_VALID                 = new ErrorCode { Code = "DATA_NOT_VALID",                 Message = "OBROVIK_APP_BLOGS_DATA_NOT_VALID",                 Type = "Blogs" };
        public readonly ErrorCode NO_DATA_FOUND                  = new ErrorCode { Code = "NO_DATA_FOUND",                  Message = "OBROVIK_APP_BLOGS_NO_DATA_FOUND",                  Type = "Blogs" };
        /// <summary>
        /// Posts get two conflict codes, one for slug and one for title, so a caller can report
        /// which field clashed; categories and tags have one each.
        /// </summary>
        public readonly ErrorCode BLOG_SLUG_ALREADY_EXISTS       = new ErrorCode { Code = "BLOG_SLUG_ALREADY_EXISTS",       Message = "OBROVIK_APP_BLOGS_BLOG_SLUG_ALREADY_EXISTS",       Type = "Blogs" };
        public readonly ErrorCode BLOG_TITLE_ALREADY_EXISTS      = new ErrorCode { Code = "BLOG_TITLE_ALREADY_EXISTS",      Message = "OBROVIK_APP_BLOGS_BLOG_TITLE_ALREADY_EXISTS",      Type = "Blogs" };
        public readonly ErrorCode BLOG_POST_CREATION_FAILED      = new ErrorCode { Code = "BLOG_POST_CREATION_FAILED",      Message = "OBROVIK_APP_BLOGS_BLOG_POST_CREATION_FAILED",      Type = "Blogs" };
        public readonly ErrorCode BLOG_POST_UPDATE_FAILED        = new ErrorCode { Code = "BLOG_POST_UPDATE_FAILED",        Message = "OBROVIK_APP_BLOGS_BLOG_POST_UPDATE_FAILED",        Type = "Blogs" };
        public readonly ErrorCode BLOG_POST_DELETION_FAILED      = new ErrorCode { Code = "BLOG_POST_DELETION_FAILED",      Message = "OBROVIK_APP_BLOGS_BLOG_POST_DELETION_FAILED",      Type = "Blogs" };
        public readonly ErrorCode BLOG_CATEGORY_ALREADY_EXISTS   = new ErrorCode { Code = "BLOG_CATEGORY_ALREADY_EXISTS",   Message = "OBROVIK_APP_BLOGS_BLOG_CATEGORY_ALREADY_EXISTS",   Type = "Blogs" };
        public readonly ErrorCode BLOG_CATEGORY_CREATION_FAILED  = new ErrorCode { Code = "BLOG_CATEGORY_CREATION_FAILED",  Message = "OBROVIK_APP_BLOGS_BLOG_CATEGORY_CREATION_FAILED",  Type = "Blogs" };
        public readonly ErrorCode BLOG_CATEGORY_UPDATE_FAILED    = new ErrorCode { Code = "BLOG_CATEGORY_UPDATE_FAILED",    Message = "OBROVIK_APP_BLOGS_BLOG_CATEGORY_UPDATE_FAILED",    Type = "Blogs" };
        public readonly ErrorCode BLOG_CATEGORY_DELETION_FAILED  = new ErrorCode { Code = "BLOG_CATEGORY_DELETION_FAILED",  Message = "OBROVIK_APP_BLOGS_BLOG_CATEGORY_DELETION_FAILED",  Type = "Blogs" };
        public readonly ErrorCode BLOG_TAG_ALREADY_EXISTS        = new ErrorCode { Code = "BLOG_TAG_ALREADY_EXISTS",        Message = "OBROVIK_APP_BLOGS_BLOG_TAG_ALREADY_EXISTS",        Type = "Blogs" };
        public readonly ErrorCode BLOG_TAG_CREATION_FAILED       = new ErrorCode { Code = "BLOG_TAG_CREATION_FAILED",       Message = "OBROVIK_APP_BLOGS_BLOG_TAG_CREATION_FAILED",       Type = "Blogs" };
        public readonly ErrorCode BLOG_TAG_UPDATE_FAILED         = new ErrorCode { Code = "BLOG_TAG_UPDATE_FAILED",         Message = "OBROVIK_APP_BLOGS_BLOG_TAG_UPDATE_FAILED",         Type = "Blogs" };
        public readonly ErrorCode BLOG_TAG_DELETION_FAILED       = new ErrorCode { Code = "BLOG_TAG_DELETION_FAILED",       Message = "OBROVIK_APP_BLOGS_BLOG_TAG_DELETION_FAILED",       Type = "Blogs" };
        /// <summary>
        /// Separate from BLOG_TAG_DELETION_FAILED: it names the case where the tags are still
        /// referenced by posts, rather than a failed delete.
        /// </summary>
        public readonly ErrorCode BLOG_TAGS_IN_USE_BY_BLOG_POSTS = new ErrorCode { Code = "BLOG_TAGS_IN_USE_BY_BLOG_POSTS", Message = "OBROVIK_APP_BLOGS_BLOG_TAGS_IN_USE_BY_BLOG_POSTS", Type = "Blogs" };
        public readonly ErrorCode BLOGS_SETTINGS_UPDATE_FAILED   = new ErrorCode { Code = "BLOGS_SETTINGS_UPDATE_FAILED",   Message = "OBROVIK_APP_BLOGS_BLOGS_SETTINGS_UPDATE_FAILED",   Type = "Blogs" };
        public readonly ErrorCode BLOG_SCHEDULE_TIME_PASSED      = new ErrorCode { Code = "BLOG_SCHEDULE_TIME_PASSED",      Message = "OBROVIK_APP_BLOGS_BLOG_SCHEDULE_TIME_PASSED",      Type = "Blogs" };
        public readonly ErrorCode BLOG_SCHEDULING_UNAVAILABLE    = new ErrorCode { Code = "BLOG_SCHEDULING_UNAVAILABLE",    Message = "OBROVIK_APP_BLOGS_BLOG_SCHEDULING_UNAVAILABLE",    Type = "Blogs" };
    }

    public static class BlogsAppErrorCodeExtension
    {
        /// <summary>
        /// Builds a new BlogsAppErrorCodes on each call without reading its receiver, so every
        /// lookup creates all 19 objects again.
        /// </summary>
        public static BlogsAppErrorCodes BlogsApp(this ErrorCodes ec) => new BlogsAppErrorCodes();
    }
}
