/*
 * Carries one course Guid, which defaults to Guid.Empty when not set.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetCourseAccessModel
    {
        public Guid Course { get; set; }
    }
}
