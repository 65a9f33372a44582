/*
 * Carries lesson input: a non-nullable section Guid and a title, with the remaining fields marked
 * nullable so that unset values stay null.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class CreateLessonModel
    {
        public Guid Section { get; set; }
        public string Title { get; set; }
        public string? Description { get; set; }
        public string? LessonType { get; set; }
        public string? ContentUrl { get; set; }
        public string? ContentText { get; set; }
        public int? DurationMinutes { get; set; }
        /// <summary>
        /// Null stays distinct from an explicit order of 0.
        /// </summary>
        public int? SortOrder { get; set; }
        public string? ContentStatus { get; set; }
        public bool? IsFree { get; set; }
        public bool? IsRequired { get; set; }
        public bool? HasAudio { get; set; }
        public Guid? AudioId { get; set; }
    }
}
