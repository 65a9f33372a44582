/*
 * Course type ids to delete at once, defaulting to an empty list.
 */
using System;
using System.Collections.Generic;

namespace TalteRex.Plugin.Courses.Models
{
    public class DeleteCourseTypesModel
    {
        public List<Guid> Ids { get; set; } = new List<Guid>();
    }
}
