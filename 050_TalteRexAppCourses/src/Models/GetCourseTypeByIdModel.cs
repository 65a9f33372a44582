/*
 * Carries a lone Guid Id, which reads as Guid.Empty when unset.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetCourseTypeByIdModel
    {
        public Guid Id { get; set; }
    }
}
