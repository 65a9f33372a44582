/*
 * Partial update for a lesson resource: the id is required, while the lesson link, title,
 * description, sort order and downloadable flag stay null unless given.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class UpdateLessonResourceModel
{
    [Required(ErrorMessage = "LessonResource Id is required.")]
    public Guid Id { get; set; }
    public Guid? Lesson { get; set; } = null;
    public string? Title { get; set; } = null;
    public string? Description { get; set; } = null;
    public int? SortOrder { get; set; } = null;
    public bool? IsDownloadable { get; set; } = null;
}
