/*
 * File attached to a lesson, given both as a FileMedia Guid and an optional FileUrl string.
 * Filename starts empty while Title starts null.
 */
using System;

namespace TalteRex.Plugin.Courses.Models
{
    public class CreateLessonResourceModel
    {
        public Guid Lesson { get; set; }
        public string Filename { get; set; } = "";
        public Guid FileMedia { get; set; }
        public string Title { get; set; } = null;
        public string Description { get; set; }
        public string FileUrl { get; set; }
        public string FileType { get; set; }
        public int? SortOrder { get; set; }
        public bool? IsDownloadable { get; set; }
    }
}
