/*
 * Request body that creates a role from a free-form dictionary of fields.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models
{
    public class CreateRoleModel
    {
        public Dictionary<string, object>? Data { get; set; }
    }
}
