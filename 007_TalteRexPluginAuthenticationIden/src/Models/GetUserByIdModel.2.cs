/*
 * Request body that selects one user by Id.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models
{
    public class GetUserByIdModel
    {
        public Guid Id { get; set; }
    }
}
