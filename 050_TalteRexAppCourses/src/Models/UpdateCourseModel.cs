/*
 * Carries the fields of a course update keyed by Id; every other property is nullable, so a
 * request may leave any of them null. Categories, skills, tags, objectives, prerequisites and
 * audience each come as one string, while FAQs come as a list of CourseFaqModel.
 */
namespace TalteRex.App.Courses.Models
{
    public class UpdateCourseModel
    {
        public Guid Id { get; set; }
        public string? CourseCode { get; set; }
        public string? Title { get; set; }
        public string? Slug { get; set; }
        public string? Subtitle { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// The course type is a Guid reference, unlike status, level and language, which are plain
        /// strings.
        /// </summary>
        public Guid? CourseType { get; set; }
        public string? CourseStatus { get; set; }
        public string? Provider { get; set; }
        public int? DurationValue { get; set; }
        public string? DurationUnit { get; set; }
        public decimal? Credits { get; set; }
        public string? Level { get; set; }
        public string? Language { get; set; }
        public string? Discipline { get; set; }
        public string? ExamCode { get; set; }
        /// <summary>
        /// Price pairs with Currency and DiscountPrice, while CreditPrice and CreditDiscountPrice
        /// form a second price set beside WalletCode.
        /// </summary>
        public decimal? Price { get; set; }
        public string? Currency { get; set; }
        public decimal? DiscountPrice { get; set; }
        public bool? IsFree { get; set; }
        public decimal? CreditPrice { get; set; }
        public decimal? CreditDiscountPrice { get; set; }
        public string? WalletCode { get; set; }
        /// <summary>
        /// Images and the intro video are held by identifier, with separate alt text for the
        /// thumbnail and the cover.
        /// </summary>
        public Guid? ThumbnailId { get; set; }
        public string? ThumbnailAlt { get; set; }
        public Guid? CoverImageId { get; set; }
        public string? CoverImageAlt { get; set; }
        public Guid? IntroVideoId { get; set; }
        public string? MetaTitle { get; set; }
        public string? MetaDescription { get; set; }
        public string? CanonicalURL { get; set; }
        public int? TotalDurationMinutes { get; set; }
        public int? TotalLessons { get; set; }
        public DateTime? PublishedAt { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// These are single strings, not lists; this type sets no format for their contents.
        /// </summary>
        public string? Categories { get; set; }
        public string? Skills { get; set; }
        public string? Tags { get; set; }
        public string? LearningObjectives { get; set; }
        public string? Prerequisites { get; set; }
        public string? TargetAudience { get; set; }
        public List<CourseFaqModel>? Faqs { get; set; }
        public string? Country { get; set; }
        public bool? HasCertificate { get; set; }
        public bool? IsFeatured { get; set; }
    }
}
