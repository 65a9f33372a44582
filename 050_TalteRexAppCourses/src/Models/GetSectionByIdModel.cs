/*
 * Wraps one Guid Id, which is Guid.Empty when the caller omits it.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetSectionByIdModel
    {
        public Guid Id { get; set; }
    }
}
