/*
 * Lookup input holding the required id of one lesson resource.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetLessonResourceByIdModel
{
    [Required(ErrorMessage = "LessonResource Id is required.")]
    public Guid Id { get; set; }
}
