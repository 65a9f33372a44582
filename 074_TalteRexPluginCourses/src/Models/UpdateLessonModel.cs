/*
 * Partial update for a lesson: only the id is required; section link, title and content fields,
 * type and status text, quiz data, duration, order and flags default to null.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class UpdateLessonModel
{
    [Required(ErrorMessage = "Lesson Id is required.")]
    public Guid Id { get; set; }
    public Guid? Section { get; set; } = null;
    public string? Title { get; set; } = null;
    public string? Description { get; set; } = null;
    /// <summary>
    /// LessonType and ContentStatus are plain strings; CourseEnums has enums with the same names.
    /// </summary>
    public string? LessonType { get; set; } = null;
    public string? ContentUrl { get; set; } = null;
    public string? ContentText { get; set; } = null;
    public object? QuizData { get; set; } = null;
    public int? DurationMinutes { get; set; } = null;
    public int? SortOrder { get; set; } = null;
    public string? ContentStatus { get; set; } = null;
    public bool? IsFree { get; set; } = null;
    public bool? IsRequired { get; set; } = null;
}
