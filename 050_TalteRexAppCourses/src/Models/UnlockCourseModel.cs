/*
 * Holds the single course identifier of an unlock request.
 */
namespace TalteRex.App.Courses.Models
{
    public class UnlockCourseModel
    {
        public Guid Course { get; set; }
    }
}
