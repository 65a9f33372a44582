/*
 * Carries the new values for one course category, found by its Id.
 */
namespace TalteRex.App.Courses.Models
{
    public class UpdateCourseCategoryModel
    {
        public Guid Id { get; set; }
        /// <summary>
        /// Name and Slug default to empty strings, while the other fields are nullable and may be
        /// left null.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public string Slug { get; set; } = string.Empty;
        public string? Description { get; set; }
        public Guid? ParentId { get; set; }
        public int? SortOrder { get; set; }
        public string? Icon { get; set; }
        public bool? IsActive { get; set; }
    }
}
