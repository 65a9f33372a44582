/*
 * Input for creating a course, a plain set of properties with no checks; unassigned values keep
 * defaults such as Language "en", Currency "USD", CourseStatus "draft" and a zero Price.
 */
using System;

namespace TalteRex.Plugin.Courses.Models
{
    public class CreateCourseModel
    {
        public string CourseCode { get; set; } = string.Empty;
        /// <summary>
        /// Title and Slug start null while CourseCode and MetaTitle start empty, so a check for a
        /// missing value must handle both forms.
        /// </summary>
        public string Title { get; set; } = null;
        public string Description { get; set; }
        public string Subtitle { get; set; }
        public Guid CourseType { get; set; }
        public string Provider { get; set; }
        public string Language { get; set; } = "en";
        public decimal Credits { get; set; } = 0;
        public string DifficultyLevel { get; set; }
        public string Discipline { get; set; }
        public string ExamCode { get; set; }
        public string Slug { get; set; } = null;
        public string CourseStatus { get; set; } = "draft";
        public decimal Price { get; set; } = 0;
        public decimal? DiscountPrice { get; set; }
        public string Currency { get; set; } = "USD";
        /// <summary>
        /// Nullable yet defaulted to false and kept apart from Price, so IsFree true with a nonzero
        /// Price is not prevented here.
        /// </summary>
        public bool? IsFree { get; set; } = false;
        /// <summary>
        /// Non-nullable, unlike CoverImageId and IntroVideoId, so an unset thumbnail shows as the
        /// default Guid rather than null.
        /// </summary>
        public Guid ThumbnailId { get; set; }
        public string ThumbnailAlt { get; set; }
        public Guid? CoverImageId { get; set; }
        public string CoverImageAlt { get; set; }
        public Guid? IntroVideoId { get; set; }
        public string MetaTitle { get; set; } = string.Empty;
        public string MetaDescription { get; set; }
        public string CanonicalURL { get; set; }
        public DateTime? PublishedAt { get; set; }
        /// <summary>
        /// DurationValue, DurationUnit and TotalDurationMinutes are separate values; nothing here
        /// derives one from another, so a DurationValue of 2 with DurationUnit "hours" can arrive
        /// with TotalDurationMinutes still 0.
        /// </summary>
        public int DurationValue { get; set; } = 0;
        public string DurationUnit { get; set; } = "minutes";
        public int TotalDurationMinutes { get; set; } = 0;
        public int TotalLessons { get; set; } = 0;
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }

        /// <summary>
        /// Categories through TargetAudience are single strings, not collections, so several values
        /// must travel packed into one string.
        /// </summary>
        public string Categories { get; set; }

        public string Skills { get; set; }

        public string Tags { get; set; }

        public string LearningObjectives { get; set; }

        public string Prerequisites { get; set; }

        public string TargetAudience { get; set; }

        public string Country { get; set; } = "";
    }
}
