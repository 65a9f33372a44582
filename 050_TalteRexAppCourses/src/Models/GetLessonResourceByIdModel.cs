/*
 * Wraps one Guid Id, which is Guid.Empty unless assigned.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetLessonResourceByIdModel
    {
        public Guid Id { get; set; }
    }
}
