/*
 * Profile for a new instructor keyed by UserId; SocialLinks is typed object, so any shape can be
 * bound into it.
 */
using System;

namespace TalteRex.Plugin.Courses.Models
{
    public class CreateInstructorModel
    {
        public Guid UserId { get; set; }
        public string Bio { get; set; }
        public string Credentials { get; set; }
        public string ExpertiseArea { get; set; }
        public object SocialLinks { get; set; }
        public bool? IsActive { get; set; }
    }
}
