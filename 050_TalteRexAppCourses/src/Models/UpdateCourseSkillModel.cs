/*
 * Holds a skill's Id, an optional category and a name that defaults to empty.
 */
namespace TalteRex.App.Courses.Models
{
    public class UpdateCourseSkillModel
    {
        public Guid Id { get; set; }
        public Guid? Category { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
