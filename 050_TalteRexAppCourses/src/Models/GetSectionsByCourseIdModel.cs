/*
 * Carries one Course Guid, which reads as Guid.Empty unless set.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetSectionsByCourseIdModel
    {
        public Guid Course { get; set; }
    }
}
