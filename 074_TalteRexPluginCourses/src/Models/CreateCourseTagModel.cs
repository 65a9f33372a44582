/*
 * Name and slug for a new course tag, both starting empty.
 */
namespace TalteRex.Plugin.Courses.Models
{
    public class CreateCourseTagModel
    {
        public string Name { get; set; } = string.Empty;
        public string Slug { get; set; } = string.Empty;
    }
}
