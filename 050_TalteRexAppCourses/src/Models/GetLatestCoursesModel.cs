/*
 * Takes an optional count and a response type that defaults to "complete".
 */
namespace TalteRex.App.Courses.Models
{
    public class GetLatestCoursesModel
    {
        public int? Count { get; set; }
        public string ResponseType { get; set; } = "complete";
    }
}
