/*
 * Progress record for one user on one lesson that also names its Section and Course; nothing here
 * checks that the three ids belong together. Video position and duration are in seconds.
 */
using System;

namespace TalteRex.Plugin.Courses.Models
{
    public class CreateUserLessonProgressModel
    {
        public Guid User { get; set; }
        public Guid Lesson { get; set; }
        public Guid Section { get; set; }
        public Guid Course { get; set; }
        public int? VideoPositionSeconds { get; set; }
        public int? VideoDurationSeconds { get; set; }
        public int? QuizAttempts { get; set; }
        public decimal? QuizScore { get; set; }
        public bool? QuizPassed { get; set; }
        public bool? IsCompleted { get; set; }
        public string UserNotes { get; set; }
    }
}
