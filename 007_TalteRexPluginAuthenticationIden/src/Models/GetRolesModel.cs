/*
 * Paging parameters for listing roles; both are nullable, so either may be omitted.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models;
using TalteRex.Plugin.Authentication.Identity;


public class GetRolesModel
{
    public int? PageSize { get; set; }
    public int? Page { get; set; }
}
