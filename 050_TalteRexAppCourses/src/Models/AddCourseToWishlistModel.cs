/*
 * Request data pairing a course id with a wishlist tag, empty by default.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class AddCourseToWishlistModel
    {
        public Guid Course { get; set; }
        public string Tag { get; set; } = "";
    }
}
