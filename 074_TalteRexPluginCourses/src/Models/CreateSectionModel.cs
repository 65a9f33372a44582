/*
 * Input for a section inside one Course. Title starts null; totals, order and flags are nullable,
 * and TotalLessons is a supplied number rather than one counted from lessons here.
 */
using System;

namespace TalteRex.Plugin.Courses.Models
{
    public class CreateSectionModel
    {
        public Guid Course { get; set; }
        public string Title { get; set; } = null;
        public string Description { get; set; }
        public int? SortOrder { get; set; }
        public string ContentStatus { get; set; }
        public int? TotalDurationMinutes { get; set; }
        public int? TotalLessons { get; set; }
        public bool? IsPreview { get; set; }
        public bool? IsRequired { get; set; }
    }
}
