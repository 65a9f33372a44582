/*
 * Collects integer counts, a template flag, optional token and credit figures, and a list of
 * warning strings.
 */
using System.Collections.Generic;

namespace TalteRex.App.Courses.Models
{
    public class CourseDraftDiagnosticsModel
    {
        public bool ParsedFromTemplate { get; set; }
        public int PageCount { get; set; }
        public int CharCount { get; set; }
        public int SlideCount { get; set; }
        public int SectionCount { get; set; }
        public int LessonCount { get; set; }
        public int ImageCount { get; set; }
        public int QuestionCount { get; set; }
        public int LlmCalls { get; set; }
        /// <summary>
        /// Nullable, so an absent figure stays null rather than reading as zero.
        /// </summary>
        public int? TokensUsed { get; set; }
        public double? CreditsRemaining { get; set; }
        /// <summary>
        /// Starts as an empty list, so warnings can be added without a null check first.
        /// </summary>
        public List<string> Warnings { get; set; } = new();
    }
}
