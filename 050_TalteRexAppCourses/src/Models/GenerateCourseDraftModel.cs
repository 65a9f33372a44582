/*
 * Holds a file name, language and country strings, and a boolean switch.
 */
namespace TalteRex.App.Courses.Models
{
    public class GenerateCourseDraftModel
    {
        public string FileName { get; set; }
        public string Language { get; set; }
        public string Country { get; set; }
        /// <summary>
        /// True unless a caller sets it to false.
        /// </summary>
        public bool UseAi { get; set; } = true;
    }
}
