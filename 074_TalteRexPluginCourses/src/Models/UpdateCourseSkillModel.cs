/*
 * Update input for a course skill: required id and name, which RequiredAttribute rejects while
 * empty, plus an optional category id.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class UpdateCourseSkillModel
{
    [Required(ErrorMessage = "CourseSkill Id is required.")]
    public Guid Id { get; set; }
    [Required(ErrorMessage = "Name is required.")]
    public string Name { get; set; } = string.Empty;
    public Guid? Category { get; set; } = null;
}
