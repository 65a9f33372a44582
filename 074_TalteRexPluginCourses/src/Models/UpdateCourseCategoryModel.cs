/*
 * Update input for a course category; id, name and slug are required, and since name and slug
 * start as empty strings, RequiredAttribute rejects them unless supplied. Description, parent id,
 * sort order, icon and active flag default to null.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class UpdateCourseCategoryModel
{
    [Required(ErrorMessage = "CourseCategory Id is required.")]
    public Guid Id { get; set; }
    [Required(ErrorMessage = "Name is required.")]
    public string Name { get; set; } = string.Empty;
    [Required(ErrorMessage = "Slug is required.")]
    public string Slug { get; set; } = string.Empty;
    public string? Description { get; set; } = null;
    public Guid? ParentId { get; set; } = null;
    public int? SortOrder { get; set; } = null;
    public string? Icon { get; set; } = null;
    public bool? IsActive { get; set; } = null;
}
