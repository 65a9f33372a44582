/*
 * Groups the input for creating a course: text fields, decimal pricing, optional media Guids,
 * dates, flags and an FAQ list. Several members carry initializers, so a caller that leaves them
 * unset still sends CourseStatus "draft", Language "en", Currency "USD" and DurationUnit
 * "minutes". Price, Credits and CreditPrice have no initializer and read as 0. The nullable fields
 * mark input that may be omitted, while plain ints and decimals always carry a number.
 */
using System;
using System.Collections.Generic;

namespace TalteRex.App.Courses.Models
{
    public class CreateCourseModel
    {
        public string Title { get; set; }
        public string Slug { get; set; }
        public string Subtitle { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Optional; null means no course type was given, unlike a plain Guid, which would read as
        /// Guid.Empty.
        /// </summary>
        public Guid? CourseType { get; set; }
        /// <summary>
        /// Empty string rather than null when not set, as are MetaTitle and Country below.
        /// </summary>
        public string CourseCode { get; set; } = string.Empty;
        public string Provider { get; set; }
        public int DurationValue { get; set; }
        public string DurationUnit { get; set; } = "minutes";
        /// <summary>
        /// decimal keeps base-ten amounts exact, as for Price and the credit prices below.
        /// </summary>
        public decimal Credits { get; set; }
        public string DifficultyLevel { get; set; }
        public string Language { get; set; } = "en";
        public string CourseStatus { get; set; } = "draft";
        public string Discipline { get; set; }
        public string ExamCode { get; set; }
        public decimal Price { get; set; }
        /// <summary>
        /// Null means no discount price was given, while Price itself reads 0 unless set.
        /// </summary>
        public decimal? DiscountPrice { get; set; }
        public string Currency { get; set; } = "USD";
        /// <summary>
        /// Nullable yet initialised to false, so it reads false unless a caller sets another value,
        /// including an explicit null.
        /// </summary>
        public bool? IsFree { get; set; } = false;
        public decimal CreditPrice { get; set; }
        public decimal? CreditDiscountPrice { get; set; }
        public string WalletCode { get; set; }
        public Guid? ThumbnailId { get; set; }
        public string ThumbnailAlt { get; set; }
        public Guid? CoverImageId { get; set; }
        public string CoverImageAlt { get; set; }
        public Guid? IntroVideoId { get; set; }
        public string MetaTitle { get; set; } = string.Empty;
        public string MetaDescription { get; set; }
        public string CanonicalURL { get; set; }
        public int TotalDurationMinutes { get; set; }
        public int TotalLessons { get; set; }
        public DateTime? PublishedAt { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string Country { get; set; } = "";
        /// <summary>
        /// Like IsFree, these nullable flags start as false rather than null.
        /// </summary>
        public bool? HasCertificate { get; set; } = false;
        public bool? IsFeatured { get; set; } = false;
        /// <summary>
        /// Categories, Skills and Tags are held as single strings, not lists.
        /// </summary>
        public string Categories { get; set; }
        public string Skills { get; set; }
        public string Tags { get; set; }
        public string LearningObjectives { get; set; }
        public string Prerequisites { get; set; }
        public string TargetAudience { get; set; }
        /// <summary>
        /// No initializer, so this is null unless the caller supplies a list.
        /// </summary>
        public List<CourseFaqModel> Faqs { get; set; }
    }
}
