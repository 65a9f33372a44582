/*
 * Holds the course and instructor identifiers of one removal request.
 */
namespace TalteRex.App.Courses.Models
{
    public class RemoveCourseInstructorModel
    {
        public Guid Course { get; set; }
        public Guid Instructor { get; set; }
    }
}
