namespace TalteRex.App.Courses.Models
{
    /// <summary>
    /// Carries changes to one section by Id, with each other field nullable.
    /// </summary>
    public class UpdateSectionModel
    {
        public Guid Id { get; set; }
        public Guid? Course { get; set; }
        public string? Title { get; set; }
        public string? Description { get; set; }
        public int? SortOrder { get; set; }
        public string? ContentStatus { get; set; }
        /// <summary>
        /// Duration and lesson totals are plain values here; nothing in this type derives them from
        /// the section's lessons.
        /// </summary>
        public int? TotalDurationMinutes { get; set; }
        public int? TotalLessons { get; set; }
        public bool? IsPreview { get; set; }
        public bool? IsRequired { get; set; }
        public bool? IsActive { get; set; }
    }
}
