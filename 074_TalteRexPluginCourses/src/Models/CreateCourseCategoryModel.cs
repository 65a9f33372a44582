/*
 * Input for a new course category; Name and Slug start empty rather than null, and a null
 * ParentId, SortOrder or IsActive means the value was not given.
 */
using System;

namespace TalteRex.Plugin.Courses.Models
{
    public class CreateCourseCategoryModel
    {
        public string Name { get; set; } = string.Empty;
        public string Slug { get; set; } = string.Empty;
        public string Description { get; set; }
        public Guid? ParentId { get; set; }
        public int? SortOrder { get; set; }
        public string Icon { get; set; }
        public bool? IsActive { get; set; }
    }
}
