/*
 * Holds one non-nullable course Guid, which is Guid.Empty when not set.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetCourseReviewsByCourseModel
    {
        public Guid Course { get; set; }
    }
}
