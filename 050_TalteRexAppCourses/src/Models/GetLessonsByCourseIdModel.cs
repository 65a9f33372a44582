/*
 * Holds a single Course Guid, which defaults to Guid.Empty.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetLessonsByCourseIdModel
    {
        public Guid Course { get; set; }
    }
}
