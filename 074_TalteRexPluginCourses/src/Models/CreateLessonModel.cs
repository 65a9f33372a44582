/*
 * Input for a lesson under one Section. Title and LessonType start null, and every number and flag
 * is nullable, so a caller can tell an unset value from zero or false.
 */
using System;

namespace TalteRex.Plugin.Courses.Models
{
    public class CreateLessonModel
    {
        public Guid Section { get; set; }
        public string Title { get; set; } = null;
        public string Description { get; set; }
        public string LessonType { get; set; } = null;
        public string ContentUrl { get; set; }
        public string ContentText { get; set; }
        public int? DurationMinutes { get; set; }
        public int? SortOrder { get; set; }
        public string ContentStatus { get; set; }
        public bool? IsFree { get; set; }
        public bool? IsRequired { get; set; }
    }
}
