/*
 * Holds review input: non-nullable user and course Guids, an integer rating, title and text, and
 * optional flags and a count.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class CreateCourseReviewModel
    {
        public Guid User { get; set; }
        public Guid Course { get; set; }
        public int Rating { get; set; }
        public string Title { get; set; }
        public string ReviewText { get; set; }
        public bool? IsVerifiedPurchase { get; set; }
        public bool? IsApproved { get; set; }
        public int? HelpfulCount { get; set; }
    }
}
