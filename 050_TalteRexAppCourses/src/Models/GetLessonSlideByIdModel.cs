/*
 * Holds one Guid Id, which reads as Guid.Empty when left unset.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetLessonSlideByIdModel
    {
        public Guid Id { get; set; }
    }
}
