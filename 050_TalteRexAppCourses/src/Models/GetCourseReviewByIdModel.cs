/*
 * Wraps one Guid Id; if it is omitted, it stays Guid.Empty.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetCourseReviewByIdModel
    {
        public Guid Id { get; set; }
    }
}
