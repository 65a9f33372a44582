/*
 * Paging and text-filter parameters for listing users; both paging values default to zero.
 */
using TalteRex.Plugin.Authentication.Identity;

namespace TalteRex.Plugin.Authentication.Identity.Models;
public class GetUsersModel
{
    public string? FilterText { get; set; }
    public int PageSize { get; set; }
    public int Page { get; set; }
}
