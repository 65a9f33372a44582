/*
 * Carries changes to one review, found by Id, with every other field nullable, including rating,
 * approval and helpful count.
 */
namespace TalteRex.App.Courses.Models
{
    public class UpdateCourseReviewModel
    {
        public Guid Id { get; set; }
        public int? Rating { get; set; }
        public string? Title { get; set; }
        public string? ReviewText { get; set; }
        public bool? IsVerifiedPurchase { get; set; }
        public bool? IsApproved { get; set; }
        public int? HelpfulCount { get; set; }
    }
}
