/*
 * Bundles a course Guid, a CourseDraftModel, a replace flag and an integer section sort offset.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class ApplyCourseDraftModel
    {
        public Guid Course { get; set; }
        public CourseDraftModel Draft { get; set; }
        public bool ReplaceExisting { get; set; }
        public int SectionSortOffset { get; set; }
    }
}
