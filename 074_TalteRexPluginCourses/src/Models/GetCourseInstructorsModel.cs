/*
 * Optional course and instructor ids; neither is required, so both may be null.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetCourseInstructorsModel
{
    public Guid? Course { get; set; }
    public Guid? Instructor { get; set; }
}
