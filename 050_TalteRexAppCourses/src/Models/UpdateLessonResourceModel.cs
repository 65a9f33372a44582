/*
 * Carries changes to one lesson resource by Id: its lesson, title, description, sort order and
 * download flag, all nullable.
 */
namespace TalteRex.App.Courses.Models
{
    public class UpdateLessonResourceModel
    {
        public Guid Id { get; set; }
        public Guid? Lesson { get; set; }
        public string? Title { get; set; }
        public string? Description { get; set; }
        public int? SortOrder { get; set; }
        public bool? IsDownloadable { get; set; }
    }
}
