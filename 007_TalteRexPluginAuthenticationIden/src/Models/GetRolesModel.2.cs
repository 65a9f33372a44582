/*
 * Paged role query in which page size and page number may be omitted.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models
{
    public class GetRolesModel
    {
        public int? PageSize { get; set; }
        public int? Page { get; set; }
    }
}
