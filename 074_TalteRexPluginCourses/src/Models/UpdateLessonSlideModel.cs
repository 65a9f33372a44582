/*
 * Partial update for a lesson slide: required id, optional lesson and resource links, position and
 * HTML text, all null by default.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class UpdateLessonSlideModel
{
    [Required(ErrorMessage = "Lesson Slide Id is required.")]
    public Guid Id { get; set; }
    public Guid? Lesson { get; set; } = null;
    public Guid? LessonResource { get; set; } = null;
    public int? Order { get; set; } = null;
    public string? HtmlText { get; set; } = null;
}
