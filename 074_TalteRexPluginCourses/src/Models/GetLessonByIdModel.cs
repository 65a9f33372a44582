/*
 * Lookup input holding the required id of one lesson.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetLessonByIdModel
{
    [Required(ErrorMessage = "Lesson Id is required.")]
    public Guid Id { get; set; }
}
