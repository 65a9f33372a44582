/*
 * Wraps a single Guid Id, which defaults to Guid.Empty.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetCourseSkillByIdModel
    {
        public Guid Id { get; set; }
    }
}
