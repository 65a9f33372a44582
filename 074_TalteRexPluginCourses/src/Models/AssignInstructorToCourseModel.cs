/*
 * Links one instructor to one course; IsLeadInstructor is nullable, so leaving it unset differs
 * from sending false.
 */
using System;

namespace TalteRex.Plugin.Courses.Models
{
    public class AssignInstructorToCourseModel
    {
        public Guid Course { get; set; }
        public Guid Instructor { get; set; }
        public bool? IsLeadInstructor { get; set; }
    }
}
