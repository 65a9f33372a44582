/*
 * Request shapes for the post actions: filtered and paged listing, lookups by id, slug, category
 * slug or tag names, latest posts, and create, update and bulk delete. Every read model except the
 * by-id one carries an optional ExcludeContent flag.
 */
using TalteRex.App.Blogs.Enums;

namespace TalteRex.App.Blogs.Models
{
    public class GetBlogsPostsModel
    {
        public string? Status { get; set; }
        public string? FilterText { get; set; }
        public int? Page { get; set; }
        public int? PageSize { get; set; }
        public bool? ExcludeContent { get; set; }
    }

    public class GetBlogPostByIdModel
    {
        public Guid Id { get; set; }
    }

    public class GetBlogPostBySlugModel
    {
        public string? Slug { get; set; }
        public bool? ExcludeContent { get; set; }
    }

    public class GetLatestBlogPostsModel
    {
        public int? Count { get; set; }
        public bool? ExcludeContent { get; set; }
    }

    public class GetBlogsPostsByCategorySlugModel
    {
        public string? Slug { get; set; }
        public int? Page { get; set; }
        public int? PageSize { get; set; }
        public bool? ExcludeContent { get; set; }
    }

    public class GetBlogPostsByTagsModel
    {
        /// <summary>
        /// Posts are matched here by tag name, while Tags on create and update holds tag ids
        /// instead.
        /// </summary>
        public List<string>? TagNames { get; set; }
        public bool? ExcludeContent { get; set; }
    }

    public class CreateBlogPostModel
    {
        public string? Title { get; set; }
        public string? Slug { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// A non-nullable Guid on create, so an omitted category arrives as Guid.Empty rather than
        /// null; on update it is nullable.
        /// </summary>
        public Guid Category { get; set; }
        /// <summary>Comma-separated tag ids.</summary>
        public string? Tags { get; set; }
        public List<BlogSection>? Content { get; set; }
        public BlogMetadata? Metadata { get; set; }
        /// <summary>
        /// Status is the enum on create but a plain string on update and in GetBlogsPostsModel. So
        /// only on create does deserialization bind it to BlogsStatus, while the other two accept
        /// any text.
        /// </summary>
        public BlogsStatus? Status { get; set; }
        /// <summary>
        /// The schedule and publish fields are all optional, and nothing in the model ties them to
        /// Status.
        /// </summary>
        public DateTime? ScheduledFor { get; set; }
        public string? ScheduleSeries { get; set; }
        public DateTime? PublishedOn { get; set; }
    }

    public class UpdateBlogPostModel
    {
        public Guid Id { get; set; }
        public string? Title { get; set; }
        public string? Slug { get; set; }
        public string? Description { get; set; }
        public Guid? Category { get; set; }
        /// <summary>Comma-separated tag ids.</summary>
        public string? Tags { get; set; }
        public List<BlogSection>? Content { get; set; }
        public BlogMetadata? Metadata { get; set; }
        public string? Status { get; set; }
        public DateTime? ScheduledFor { get; set; }
        public string? ScheduleSeries { get; set; }
        public DateTime? PublishedOn { get; set; }
    }

    public class DeleteBlogPostsModel
    {
        /// <summary>
        /// A list, so one request can delete several posts; it is null when missing.
        /// </summary>
        public List<Guid>? Ids { get; set; }
    }
}
