/*
 * Carries a single Lesson Guid, which defaults to Guid.Empty.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetLessonResourcesByLessonIdModel
    {
        public Guid Lesson { get; set; }
    }
}
