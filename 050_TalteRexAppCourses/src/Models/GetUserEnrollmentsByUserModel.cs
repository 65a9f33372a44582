/*
 * Holds one User Guid, which defaults to Guid.Empty when unset.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetUserEnrollmentsByUserModel
    {
        public Guid User { get; set; }
    }
}
