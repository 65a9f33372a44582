/*
 * Lookup input holding the required id of one course review.
 */
using System.ComponentModel.DataAnnotations;

namespace TalteRex.Plugin.Courses.Models;

public class GetCourseReviewByIdModel
{
    [Required(ErrorMessage = "CourseReview Id is required.")]
    public Guid Id { get; set; }
}
