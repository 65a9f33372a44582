/*
 * Describes a lesson resource: lesson and file-media Guids, a title, a filename defaulting to
 * empty, and optional details.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class CreateLessonResourceModel
    {
        public Guid Lesson { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Non-nullable, so an unset value reads as Guid.Empty.
        /// </summary>
        public Guid FileMedia { get; set; }
        public string Filename { get; set; } = "";
        public string? Description { get; set; }
        public string? FileUrl { get; set; }
        public string? FileType { get; set; }
        public int? SortOrder { get; set; }
        public bool? IsDownloadable { get; set; }
    }
}
