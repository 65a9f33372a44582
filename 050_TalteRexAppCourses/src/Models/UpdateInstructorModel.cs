/*
 * Carries changes to one instructor, found by Id; all other fields are nullable.
 */
namespace TalteRex.App.Courses.Models
{
    public class UpdateInstructorModel
    {
        public Guid Id { get; set; }
        public Guid? UserId { get; set; }
        public string? Bio { get; set; }
        public string? Credentials { get; set; }
        public string? ExpertiseArea { get; set; }
        /// <summary>
        /// Maps link keys to link values; the whole map is nullable rather than empty by default.
        /// </summary>
        public Dictionary<string, string>? SocialLinks { get; set; }
        public bool? IsActive { get; set; }
        /// <summary>
        /// The signature and the profile picture are held as identifiers, not as file content.
        /// </summary>
        public Guid? SignatureId { get; set; }
        public Guid? ProfilePictureId { get; set; }
    }
}
