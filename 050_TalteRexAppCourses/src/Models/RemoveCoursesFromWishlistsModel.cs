/*
 * Holds the identifiers to remove in one request; the list starts empty rather than null.
 */
namespace TalteRex.App.Courses.Models
{
    public class RemoveCoursesFromWishlistsModel
    {
        public List<Guid> Ids { get; set; } = new();
    }
}
