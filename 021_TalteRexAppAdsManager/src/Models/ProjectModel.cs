/*
 * Request shapes for deleting a project by id and removing one member from it.
 */
namespace TalteRex.App.AdsManager.Models
{
    public class DeleteProjectModel
    {
        public string? Id { get; set; }
    }

    public class RemoveProjectMemberModel
    {
        public string? ProjectId { get; set; }
        public string? UserId { get; set; }
    }
}
