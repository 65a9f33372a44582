/*
 * Declares one uniform asynchronous contract: every operation accepts a single untyped object and
 * returns a Task of APIResult, so callers use one calling shape and the expected request fields
 * are never fixed by the compiler.
 */
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Blogs.Interfaces
{
    public interface IBlogsApp
    {
        Task<APIResult> CreateBlogPost(object obj);
        Task<APIResult> UpdateBlogPost(object obj);
        /// <summary>
        /// The parameter is a plain object, so whether it carries one or several identifiers is set
        /// by the implementing class, not by this signature.
        /// </summary>
        Task<APIResult> DeleteBlogPosts(object obj);
        Task<APIResult> GetBlogPosts(object obj);
        Task<APIResult> GetBlogPostById(object obj);
        Task<APIResult> GetBlogPostBySlug(object obj);

        Task<APIResult> CreateBlogCategory(object obj);
        Task<APIResult> UpdateBlogCategory(object obj);
        Task<APIResult> DeleteBlogCategories(object obj);
        Task<APIResult> GetBlogCategories(object obj);
        Task<APIResult> GetBlogCategoryById(object obj);
        Task<APIResult> GetBlogPostsByCategorySlug(object obj);

        Task<APIResult> DeleteBlogTags(object obj);
        Task<APIResult> CreateBlogTag(object obj);
        Task<APIResult> UpdateBlogTag(object obj);
        Task<APIResult> GetBlogTags(object obj);
        Task<APIResult> GetBlogTagById(object obj);
        Task<APIResult> GetBlogPostsByTags(object obj);

        Task<APIResult> GetLatestBlogPosts(object obj);

        Task<APIResult> GetBlogsSettings(object obj);
        Task<APIResult> UpdateBlogsSettings(object obj);

        /// <summary>
        /// Uses the same request-and-result shape as the data operations.
        /// </summary>
        Task<APIResult> RunPublishScheduledJob(object obj);
    }
}
