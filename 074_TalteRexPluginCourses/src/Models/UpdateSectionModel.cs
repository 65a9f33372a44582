/*
 * Partial update for a course section: the id is required; course link, title, description, order,
 * status text, duration and lesson totals, and the preview, required and active flags are optional
 * and null by default.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class UpdateSectionModel
{
    [Required(ErrorMessage = "Section Id is required.")]
    public Guid Id { get; set; }
    public Guid? Course { get; set; } = null;
    public string? Title { get; set; } = null;
    public string? Description { get; set; } = null;
    public int? SortOrder { get; set; } = null;
    public string? ContentStatus { get; set; } = null;
    public int? TotalDurationMinutes { get; set; } = null;
    public int? TotalLessons { get; set; } = null;
    public bool? IsPreview { get; set; } = null;
    public bool? IsRequired { get; set; } = null;
    public bool? IsActive { get; set; } = null;
}
