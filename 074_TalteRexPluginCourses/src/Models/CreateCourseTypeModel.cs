/*
 * Name and optional description for a new course type.
 */
namespace TalteRex.Plugin.Courses.Models
{
    public class CreateCourseTypeModel
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; }
    }
}
