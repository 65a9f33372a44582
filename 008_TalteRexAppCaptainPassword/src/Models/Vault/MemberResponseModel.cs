/*
 * Member data holder. Username, Role and Status start null through null! and must be set, whereas
 * DisplayName, Email and Photo may legitimately stay null.
 */
using System;

namespace TalteRex.App.Captain.Password.Models.Vault;

public class MemberResponseModel
{
  public Guid UserId { get; set; }
  public string Username { get; set; } = null!;
  public string? DisplayName { get; set; }
  public string? Email { get; set; }
  public string? Photo { get; set; }
  public string Role { get; set; } = null!;
  public string Status { get; set; } = null!;
  public int KeyVersion { get; set; }
  public Guid InvitedBy { get; set; }
}
