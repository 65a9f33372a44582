/*
 * Takes an optional course Guid and an optional instructor Guid, either of which may be null.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetCourseInstructorsModel
    {
        public Guid? Course { get; set; }
        public Guid? Instructor { get; set; }
    }
}
