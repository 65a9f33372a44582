/*
 * Role update carrying the target Id and an optional dictionary of field values.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models
{
    public class UpdateRoleModel
    {
        public Guid Id { get; set; }
        public Dictionary<string, object>? Data { get; set; }
    }
}
