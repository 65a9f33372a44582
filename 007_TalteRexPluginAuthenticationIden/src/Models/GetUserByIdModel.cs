/*
 * Request body naming, by Id, the user to fetch.
 */
namespace TalteRex.Plugin.Authentication.Identity.Models;

public class GetUserByIdModel
{
    public Guid Id { get; set; }
}
