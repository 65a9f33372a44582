/*
 * Takes a non-nullable user Guid and an optional lesson Guid that is null when omitted.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetUserLessonProgressByUserModel
    {
        public Guid User { get; set; }
        public Guid? Lesson { get; set; }
    }
}
