/*
 * Holds one Guid Id, left as Guid.Empty when the caller omits it.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetCourseCategoryByIdModel
    {
        public Guid Id { get; set; }
    }
}
