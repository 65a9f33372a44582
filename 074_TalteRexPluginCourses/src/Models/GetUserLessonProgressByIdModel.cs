/*
 * Lookup input holding the required id of one lesson progress record.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetUserLessonProgressByIdModel
{
    [Required(ErrorMessage = "UserLessonProgress Id is required.")]
    public Guid Id { get; set; }
}
