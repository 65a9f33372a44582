/*
 * Carries a name, empty by default, and an optional description.
 */
namespace TalteRex.App.Courses.Models
{
    public class CreateCourseTypeModel
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; }
    }
}
