/*
 * Names a new skill and the category Guid it belongs under.
 */
using System;

namespace TalteRex.Plugin.Courses.Models
{
    public class CreateCourseSkillModel
    {
        public string Name { get; set; } = string.Empty;
        public Guid Category { get; set; }
    }
}
