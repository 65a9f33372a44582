/*
 * Partial update for a course review: the id is required, while rating, title, text, verified,
 * approved and helpful-count fields stay null unless sent.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class UpdateCourseReviewModel
{
    [Required(ErrorMessage = "CourseReview Id is required.")]
    public Guid Id { get; set; }
    public int? Rating { get; set; } = null;
    public string? Title { get; set; } = null;
    public string? ReviewText { get; set; } = null;
    public bool? IsVerifiedPurchase { get; set; } = null;
    public bool? IsApproved { get; set; } = null;
    public int? HelpfulCount { get; set; } = null;
}
