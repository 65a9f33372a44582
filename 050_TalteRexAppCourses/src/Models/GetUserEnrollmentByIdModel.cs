/*
 * Wraps a single Guid Id, which is Guid.Empty when not assigned.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetUserEnrollmentByIdModel
    {
        public Guid Id { get; set; }
    }
}
