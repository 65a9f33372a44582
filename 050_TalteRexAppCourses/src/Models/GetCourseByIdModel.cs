/*
 * Wraps a single Guid Id, which is Guid.Empty if left unset.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetCourseByIdModel
    {
        public Guid Id { get; set; }
    }
}
