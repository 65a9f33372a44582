/*
 * Holds a slug string that starts empty rather than null.
 */
namespace TalteRex.App.Courses.Models
{
    public class GetCourseBySlugModel
    {
        public string Slug { get; set; } = "";
    }
}
