/*
 * Pairs a category Guid with a name that defaults to empty.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class CreateCourseSkillModel
    {
        public Guid Category { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
