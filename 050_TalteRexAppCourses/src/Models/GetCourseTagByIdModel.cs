/*
 * Holds one Guid Id, which is Guid.Empty unless the caller assigns it.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetCourseTagByIdModel
    {
        public Guid Id { get; set; }
    }
}
