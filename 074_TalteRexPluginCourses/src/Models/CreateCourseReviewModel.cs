/*
 * Input for a review tying a User to a Course; Rating is a plain int with no range enforced here,
 * and the nullable flags and HelpfulCount can be left unset.
 */
using System;

namespace TalteRex.Plugin.Courses.Models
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
