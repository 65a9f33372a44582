/*
 * Paged user query with optional filter text and required paging values.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models
{
    public class GetUsersModel
    {
        public string? FilterText { get; set; }
        public int PageSize { get; set; }
        public int Page { get; set; }
    }
}
