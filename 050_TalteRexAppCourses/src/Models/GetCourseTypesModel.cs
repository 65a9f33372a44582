/*
 * Collects paging numbers, ordering and grouping names, filter text and search items, each of
 * which may be left null.
 */
using System.Collections.Generic;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.App.Courses.Models
{
    public class GetCourseTypesModel
    {
        public int? PageSize { get; set; }
        public int? Page { get; set; }
        public string? OrderBy { get; set; }
        public string? OrderDescendingBy { get; set; }
        public string? GroupBy { get; set; }
        public string? FilterText { get; set; }
        /// <summary>
        /// Null by default, because no list is created here.
        /// </summary>
        public List<DatabaseQuerySearchItem> Parameters { get; set; }
    }
}
