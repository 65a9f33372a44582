/*
 * Carries one Guid Id, which reads as Guid.Empty when not supplied.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetLessonQuizByIdModel
    {
        public Guid Id { get; set; }
    }
}
