/*
 * Carries changes to one lesson by Id, with every other field nullable, covering its section,
 * content, quiz, timing, order, status and audio.
 */
namespace TalteRex.App.Courses.Models
{
    public class UpdateLessonModel
    {
        public Guid Id { get; set; }
        public Guid? Section { get; set; }
        public string? Title { get; set; }
        public string? Description { get; set; }
        public string? LessonType { get; set; }
        public string? ContentUrl { get; set; }
        public string? ContentText { get; set; }
        /// <summary>
        /// QuizData is typed as object, so it can hold any shape; this type checks no schema.
        /// </summary>
        public object? QuizData { get; set; }
        public int? DurationMinutes { get; set; }
        public int? SortOrder { get; set; }
        public string? ContentStatus { get; set; }
        public bool? IsFree { get; set; }
        public bool? IsRequired { get; set; }
        /// <summary>
        /// HasAudio and AudioId are separate fields, and this type does not tie one to the other.
        /// </summary>
        public bool? HasAudio { get; set; }
        public Guid? AudioId { get; set; }
    }
}
