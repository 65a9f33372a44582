/*
 * Names the course and the instructor who becomes its lead.
 */
using System;

namespace TalteRex.Plugin.Courses.Models
{
    public class ChangeLeadInstructorModel
    {
        public Guid Course { get; set; }
        public Guid Instructor { get; set; }
    }
}
