/*
 * Holds instructor input: a user Guid, text profile fields, an untyped social-links value and
 * optional media Guids.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class CreateInstructorModel
    {
        public Guid UserId { get; set; }
        public string Bio { get; set; }
        public string Credentials { get; set; }
        public string ExpertiseArea { get; set; }
        /// <summary>
        /// Typed as object, so any value shape can be passed.
        /// </summary>
        public object SocialLinks { get; set; }
        public bool? IsActive { get; set; }
        public Guid? SignatureId { get; set; }
        public Guid? ProfilePictureId { get; set; }
    }
}
