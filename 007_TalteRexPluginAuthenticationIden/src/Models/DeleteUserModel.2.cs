/*
 * Delete request that takes a single Id and an optional list of Ids.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models
{
    public class DeleteUserModel
    {
        public Guid Id { get; set; }
        public List<Guid>? Ids { get; set; }
    }
}
