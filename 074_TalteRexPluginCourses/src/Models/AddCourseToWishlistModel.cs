/*
 * Request for putting one course on a wishlist; Tag starts as an empty string, not null.
 */
using System;

namespace TalteRex.Plugin.Courses.Models
{
    public class AddCourseToWishlistModel
    {
        public Guid Course { get; set; }
        public string Tag { get; set; } = "";
    }
}
