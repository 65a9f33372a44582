/*
 * Holds optional course and user Guids plus nullable paging and ordering values, each null when
 * not given.
 */
using System;

namespace TalteRex.App.Courses.Models
{
    public class GetCertificatesModel
    {
        public Guid? Course { get; set; }
        public Guid? User { get; set; }
        public int? Page { get; set; }
        public int? PageSize { get; set; }
        public string? OrderBy { get; set; }
        public string? OrderDescendingBy { get; set; }
    }
}
