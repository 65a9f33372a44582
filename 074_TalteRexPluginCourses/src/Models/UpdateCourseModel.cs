/*
 * Partial-update input for a course: only the id is required, and every other field is nullable
 * and starts as null, so a caller can send just the values it sets. Fields cover code, title and
 * slug, type and status, duration, pricing, media ids with alt text, SEO metadata, totals, dates
 * and descriptive text.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class UpdateCourseModel
{
    [Required(ErrorMessage = "Course Id is required.")]
    public Guid Id { get; set; }
    public string? CourseCode { get; set; } = null;
    public string? Title { get; set; } = null;
    public string? Slug { get; set; } = null;
    public string? Subtitle { get; set; } = null;
    public string? Description { get; set; } = null;
    public Guid? CourseType { get; set; } = null;
    /// <summary>
    /// Held as free text; CourseEnums defines a CourseStatus enum, and its NormalizeEnum helper
    /// maps such text to a lowercase member name.
    /// </summary>
    public string? CourseStatus { get; set; } = null;
    public string? Provider { get; set; } = null;
    /// <summary>
    /// DurationValue is read with DurationUnit, a text unit whose names CourseEnums.DurationUnit
    /// lists as an enum.
    /// </summary>
    public int? DurationValue { get; set; } = null;
    public string? DurationUnit { get; set; } = null;
    public decimal? Credits { get; set; } = null;
    public string? Level { get; set; } = null;
    public string? Language { get; set; } = null;
    public string? Discipline { get; set; } = null;
    public string? ExamCode { get; set; } = null;
    public decimal? Price { get; set; } = null;
    public string? Currency { get; set; } = null;
    public decimal? DiscountPrice { get; set; } = null;
    public bool? IsFree { get; set; } = null;
    public Guid? ThumbnailId { get; set; } = null;
    public string? ThumbnailAlt { get; set; } = null;
    public Guid? CoverImageId { get; set; } = null;
    public string? CoverImageAlt { get; set; } = null;
    public Guid? IntroVideoId { get; set; } = null;
    public string? MetaTitle { get; set; } = null;
    public string? MetaDescription { get; set; } = null;
    public string? CanonicalURL { get; set; } = null;
    public int? TotalDurationMinutes { get; set; } = null;
    public int? TotalLessons { get; set; } = null;
    public DateTime? PublishedAt { get; set; } = null;
    public DateTime? StartDate { get; set; } = null;
    public DateTime? EndDate { get; set; } = null;
    /// <summary>
    /// Categories, skills and tags each arrive as one string, not as a list of ids.
    /// </summary>
    public string? Categories { get; set; } = null;
    public string? Skills { get; set; } = null;
    public string? Tags { get; set; } = null;
    public string? LearningObjectives { get; set; } = null;
    public string? Prerequisites { get; set; } = null;
    public string? TargetAudience { get; set; } = null;
    public string? Country { get; set; } = null;
}
