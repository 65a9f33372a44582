/*
 * Holds a course type's Id, its name (empty by default) and an optional description.
 */
namespace TalteRex.App.Courses.Models
{
    public class UpdateCourseTypeModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string? Description { get; set; }
    }
}
