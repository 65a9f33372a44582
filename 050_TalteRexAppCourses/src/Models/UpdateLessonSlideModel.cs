/*
 * Carries changes to one slide by Id: its lesson, linked resource, order and HTML text.
 */
namespace TalteRex.App.Courses.Models
{
    public class UpdateLessonSlideModel
    {
        public Guid Id { get; set; }
        public Guid? Lesson { get; set; }
        public Guid? LessonResource { get; set; }
        public int? Order { get; set; }
        public string? HtmlText { get; set; }
    }
}
