/*
 * Describes a course draft as a tree: CourseDraftModel holds the details, a list of sections and a
 * diagnostics object; each section holds lessons, and each lesson holds slides and quiz questions
 * with their choices. Every list and nested object is created on construction, so a new draft can
 * be walked without null checks on those members until a caller replaces them, while most text
 * fields are nullable strings.
 */
using System.Collections.Generic;

namespace TalteRex.App.Courses.Models
{
    // ============================================================
    // Main wrapper
    // ============================================================
    public class CourseDraftModel
    {
        public CourseDraftDetailsModel Details { get; set; } = new();
        public List<CourseDraftSectionModel> Sections { get; set; } = new();
        public CourseDraftDiagnosticsModel Diagnostics { get; set; } = new();
    }

    // ============================================================
    // Course details portion
    // ============================================================
    public class CourseDraftDetailsModel
    {
        public string? Title { get; set; }
        public string? Subtitle { get; set; }
        public string? CourseCode { get; set; }
        public string? Slug { get; set; }
        public string? Description { get; set; }

        /// <summary>
        /// The course type is given as a name, not an id, as categories, tags and skills below are.
        /// </summary>
        public string? CourseTypeName { get; set; }

        public List<string> CategoryNames { get; set; } = new();
        public List<string> TagNames { get; set; } = new();
        public List<string> SkillNames { get; set; } = new();

        public string? Country { get; set; }
        public string? Provider { get; set; }
        public string? Discipline { get; set; }
        public string? ExamCode { get; set; }
        public string? Language { get; set; }
        public string? DifficultyLevel { get; set; }

        public int DurationValue { get; set; }
        public string? DurationUnit { get; set; }
        /// <summary>
        /// Credits is decimal here but int on CourseCertificateModel, so an explicit cast turns 1.5
        /// into 1.
        /// </summary>
        public decimal Credits { get; set; }

        public decimal Price { get; set; }
        public string? Currency { get; set; }
        /// <summary>
        /// IsFree is stored apart from Price rather than derived from it, so a draft can hold
        /// IsFree true with a nonzero Price.
        /// </summary>
        public bool IsFree { get; set; }

        public int TotalDurationMinutes { get; set; }
        public int TotalLessons { get; set; }

        public string? MetaTitle { get; set; }
        public string? MetaDescription { get; set; }
        public string? CanonicalURL { get; set; }

        public List<string> LearningObjectives { get; set; } = new();
        public List<string> Prerequisites { get; set; } = new();
        public List<string> TargetAudience { get; set; } = new();
        public List<CourseFaqModel> Faqs { get; set; } = new();
    }

    // ============================================================
    // Section → Lesson → Slides / Questions
    // ============================================================
    public class CourseDraftSectionModel
    {
        public string Title { get; set; } = string.Empty;
        public string? Description { get; set; }
        /// <summary>
        /// SortOrder is a plain int with no uniqueness rule, so it can disagree with the section's
        /// position in the list.
        /// </summary>
        public int SortOrder { get; set; }
        public int TotalDurationMinutes { get; set; }
        public List<CourseDraftLessonModel> Lessons { get; set; } = new();
    }

    public class CourseDraftLessonModel
    {
        public string Title { get; set; } = string.Empty;
        public string? Description { get; set; }
        /// <summary>
        /// LessonType is a free string defaulting to "article", not an enum, so any spelling is
        /// accepted.
        /// </summary>
        public string LessonType { get; set; } = "article";
        public int DurationMinutes { get; set; }
        public int SortOrder { get; set; }

        public List<CourseDraftSlideModel> Slides { get; set; } = new();
        public List<CourseDraftQuestionModel> Questions { get; set; } = new();
    }

    public class CourseDraftQuestionModel
    {
        public string Text { get; set; } = string.Empty;
        public List<CourseDraftChoiceModel> Choices { get; set; } = new();
    }

    public class CourseDraftChoiceModel
    {
        public string Text { get; set; } = string.Empty;
        /// <summary>
        /// Correctness is marked per choice, so a question may mark zero, one or several choices
        /// correct; nothing here enforces a count.
        /// </summary>
        public bool IsCorrect { get; set; }
    }

    public class CourseDraftSlideModel
    {
        public int Order { get; set; }
        /// <summary>
        /// Order and SourceSlideNumber are independent ints; nothing here keeps them equal.
        /// </summary>
        public int SourceSlideNumber { get; set; }
        public string? Title { get; set; }
        public string? HtmlText { get; set; }

        public List<string> ImagePlaceholders { get; set; } = new();
    }
}
