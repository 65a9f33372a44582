/*
 * Holds a single Guid Id, which reads as Guid.Empty if left unset.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetUserLessonProgressByIdModel
    {
        public Guid Id { get; set; }
    }
}
