/*
 * Partial update for one user's progress on a lesson: the id is required, while user, lesson,
 * section and course links, video position and length in seconds, quiz attempts, score and pass
 * flag, completion state and time, and notes are all optional.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class UpdateUserLessonProgressModel
{
    [Required(ErrorMessage = "UserLessonProgress Id is required.")]
    public Guid Id { get; set; }
    public Guid? User { get; set; } = null;
    public Guid? Lesson { get; set; } = null;
    public Guid? Section { get; set; } = null;
    public Guid? Course { get; set; } = null;
    public int? VideoPositionSeconds { get; set; } = null;
    public int? VideoDurationSeconds { get; set; } = null;
    public int? QuizAttempts { get; set; } = null;
    public decimal? QuizScore { get; set; } = null;
    public bool? QuizPassed { get; set; } = null;
    public bool? IsCompleted { get; set; } = null;
    public DateTime? CompletedOn { get; set; } = null;
    public string? UserNotes { get; set; } = null;
}
