/*
 * Holds a lesson Guid, an optional resource Guid, an optional order and optional HTML text.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class CreateLessonSlideModel
    {
        public Guid Lesson { get; set; }
        public Guid? LessonResource { get; set; }
        public int? Order { get; set; }
        public string? HtmlText { get; set; }
    }
}
