/*
 * Request shapes for the category and tag actions: paged listing, lookup by Guid, create, update
 * and bulk delete. Categories carry a slug and tags do not. Each update model repeats its create
 * fields plus the target Id.
 */
namespace TalteRex.App.Blogs.Models
{
    public class GetBlogCategoriesModel
    {
        /// <summary>
        /// Nullable, so an omitted page or page size arrives as null and can be told apart from a
        /// value that was sent.
        /// </summary>
        public int? Page { get; set; }
        public int? PageSize { get; set; }
    }

    public class GetBlogCategoryByIdModel
    {
        public Guid Id { get; set; }
    }

    public class CreateBlogCategoryModel
    {
        public string? Name { get; set; }
        public string? Slug { get; set; }
        public string? Description { get; set; }
    }

    public class UpdateBlogCategoryModel
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? Slug { get; set; }
        public string? Description { get; set; }
    }

    public class DeleteBlogCategoriesModel
    {
        /// <summary>
        /// A list, so one request can delete several categories; it is null when the field is
        /// missing.
        /// </summary>
        public List<Guid>? Ids { get; set; }
    }

    public class GetBlogTagsModel
    {
        public int? Page { get; set; }
        public int? PageSize { get; set; }
    }

    public class GetBlogTagByIdModel
    {
        public Guid Id { get; set; }
    }

    public class CreateBlogTagModel
    {
        public string? Name { get; set; }
        public string? Description { get; set; }
    }

    public class UpdateBlogTagModel
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
    }

    public class DeleteBlogTagsModel
    {
        public List<Guid>? Ids { get; set; }
    }
}
