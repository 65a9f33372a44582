/*
 * Input holding the required lesson id that slide deletion is keyed on.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class DeleteLessonSlidesByLessonIdModel
{
    [Required(ErrorMessage = "Lesson Id is required.")]
    public Guid LessonId { get; set; }
}
