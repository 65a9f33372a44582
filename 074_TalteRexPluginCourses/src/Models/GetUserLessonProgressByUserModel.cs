/*
 * Holds a required user id plus an optional lesson id that is null when not given.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetUserLessonProgressByUserModel
{
    [Required(ErrorMessage = "Parent User is required.")]
    public Guid User { get; set; }

    public Guid? Lesson { get; set; }
}
