namespace TalteRex.App.Courses.Models
{
    /// <summary>
    /// One question and its answer on a course page. A course stores its list as JSON in Faqs.
    /// </summary>
    public class CourseFaqModel
    {
        public string? Question { get; set; }
        public string? Answer { get; set; }
    }
}
