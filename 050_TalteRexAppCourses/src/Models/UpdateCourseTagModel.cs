/*
 * Holds a tag's Id with a name and slug that default to empty strings.
 */
namespace TalteRex.App.Courses.Models
{
    public class UpdateCourseTagModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Slug { get; set; } = string.Empty;
    }
}
