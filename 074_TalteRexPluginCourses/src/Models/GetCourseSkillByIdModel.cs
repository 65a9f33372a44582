/*
 * Lookup input holding the required id of one course skill.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetCourseSkillByIdModel
{
    [Required(ErrorMessage = "CourseSkill Id is required.")]
    public Guid Id { get; set; }
}
