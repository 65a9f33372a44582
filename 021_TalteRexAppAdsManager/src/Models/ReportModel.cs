/*
 * Request shapes that name a single project or save its name, description, active flag, settings
 * and import option.
 */
namespace TalteRex.App.AdsManager.Models
{
    public class ProjectIdModel
    {
        public string? ProjectId { get; set; }
    }

    public class SaveProjectModel
    {
        public Guid? Id { get; set; }
        /// <summary>The Meta Ads app names the project to update here.</summary>
        public string? ProjectId { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        /// <summary>
        /// The nullable flags let an omitted value differ from an explicit false.
        /// </summary>
        public bool? IsActive { get; set; }

        /// <summary>
        /// Arbitrary per-project key/values.
        /// </summary>
        public Dictionary<string, string>? Settings { get; set; }

        public bool? ImportLegacy { get; set; }
    }
}
