/*
 * Request body that names the role to delete by its Id.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models
{
    public class DeleteRoleModel
    {
        public Guid Id { get; set; }
    }
}
