/*
 * User details for listing allowed actions. Unset strings are empty, RoleIds is an empty list,
 * IsVerified is false and UserId is Guid.Empty.
 */
namespace TalteRex.Abstractions.Providers.Authorization;

public class GetAllowedActionsForUserModel
{
  public Guid UserId { get; set; }
  public List<Guid> RoleIds { get; set; } = new();
  public string Username { get; set; } = "";
  public string Email { get; set; } = "";
  public string Fullname { get; set; } = "";
  public bool IsVerified { get; set; } = false;
}
