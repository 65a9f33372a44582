/*
 * Request shapes for project membership: adding a member, inviting by email, cancelling an invite
 * and answering one.
 */
namespace TalteRex.App.AdsManager.Models
{
    public class AddProjectMemberModel
    {
        public string? ProjectId { get; set; }
        public string? UserId { get; set; }
        public string? Email { get; set; }
    }

    public class InviteProjectMemberModel
    {
        public string? ProjectId { get; set; }
        public string? Email { get; set; }
    }

    public class CancelProjectInviteModel
    {
        public string? ProjectId { get; set; }
        public string? InviteId { get; set; }
    }

    public class RespondToInviteModel
    {
        public string? InviteId { get; set; }
        /// <summary>
        /// Accept is a plain bool, so a request that omits it deserializes as false.
        /// </summary>
        public bool Accept { get; set; }
    }

}
