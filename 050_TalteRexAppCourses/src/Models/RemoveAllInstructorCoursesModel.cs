/*
 * Holds a single Instructor Guid, which is Guid.Empty when not supplied.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class RemoveAllInstructorCoursesModel
    {
        public Guid Instructor { get; set; }
    }
}
