/*
 * Wraps one Guid Id, which is Guid.Empty when left unset.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetInstructorByIdModel
    {
        public Guid Id { get; set; }
    }
}
