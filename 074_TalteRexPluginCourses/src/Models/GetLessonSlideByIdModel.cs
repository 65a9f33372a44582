/*
 * Lookup input holding the required id of one lesson slide.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetLessonSlideByIdModel
{
    [Required(ErrorMessage = "Lesson Slide Id is required.")]
    public Guid Id { get; set; }
}
