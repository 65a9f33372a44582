/*
 * Links a course id to an instructor id; IsLeadInstructor is nullable, so it may be left unset.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class AssignInstructorToCourseModel
    {
        public Guid Course { get; set; }
        public Guid Instructor { get; set; }
        public bool? IsLeadInstructor { get; set; }
    }
}
