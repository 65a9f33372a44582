/*
 * Carries changes to one user's progress on a lesson by Id, with links to lesson, section and
 * course plus video, quiz, completion and notes fields, all nullable.
 */
namespace TalteRex.App.Courses.Models
{
    public class UpdateUserLessonProgressModel
	{
		public Guid Id { get; set; }
		public Guid? User { get; set; }
		public Guid? Lesson { get; set; }
		public Guid? Section { get; set; }
		public Guid? Course { get; set; }
		/// <summary>
		/// Position and duration are both in seconds, so their ratio gives the share of the video
		/// played.
		/// </summary>
		public int? VideoPositionSeconds { get; set; }
		public int? VideoDurationSeconds { get; set; }
		public int? QuizAttempts { get; set; }
		public decimal? QuizScore { get; set; }
		public bool? QuizPassed { get; set; }
		public bool? IsCompleted { get; set; }
		public DateTime? CompletedOn { get; set; }
		public string? UserNotes { get; set; }
    }
}
