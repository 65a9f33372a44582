/*
 * Holds a single Guid Id, which defaults to Guid.Empty.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetLessonByIdModel
    {
        public Guid Id { get; set; }
    }
}
