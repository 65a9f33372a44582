/*
 * One slide of a lesson holding HTML text, optionally linked to a lesson resource, with an
 * optional order.
 */
using System;

namespace TalteRex.Plugin.Courses.Models
{
    public class CreateLessonSlideModel
    {
        public Guid Lesson { get; set; }
        public Guid? LessonResource { get; set; }
        public int? Order { get; set; }
        public string HtmlText { get; set; }
    }
}
