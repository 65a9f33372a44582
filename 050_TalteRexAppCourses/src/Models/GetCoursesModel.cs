/*
 * Holds paged query options, ordering, grouping and filter strings and search items, plus optional
 * course type, category and tag Guids, each null when not given.
 */
using System;
using System.Collections.Generic;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.App.Courses.Models
{
    public class GetCoursesModel
    {
        public int? PageSize { get; set; }
        public int? Page { get; set; }
        public string? OrderBy { get; set; }
        public string? OrderDescendingBy { get; set; }
        public string? GroupBy { get; set; }
        public string? FilterText { get; set; }
        public Guid? CourseType { get; set; }
        public Guid? Category { get; set; }
        public Guid? Tag { get; set; }
        /// <summary>
        /// No initializer, so this stays null unless search items are supplied.
        /// </summary>
        public List<DatabaseQuerySearchItem> Parameters { get; set; }
    }
}
