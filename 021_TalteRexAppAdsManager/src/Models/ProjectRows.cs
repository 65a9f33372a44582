/*
 * Rows of the project and project-member collections, as their column names are read.
 */
namespace TalteRex.App.AdsManager.Models
{
    public class Project
    {
        public string? Name { get; set; }
        public bool? IsActive { get; set; }
    }

    public class ProjectUser
    {
        public Guid Project { get; set; }
        public Guid User { get; set; }
    }
}
