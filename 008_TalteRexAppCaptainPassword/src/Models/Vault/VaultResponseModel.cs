/*
 * Plain settable data holder for one vault with no logic. Meta, Role, Status and SealedVaultKey
 * start null through null!, so any code that builds one must assign all four.
 */
using System;

namespace TalteRex.App.Captain.Password.Models.Vault;

public class VaultResponseModel
{
  public Guid Id { get; set; }
  public bool IsPersonal { get; set; }
  public string Meta { get; set; } = null!;
  public int KeyVersion { get; set; }
  public int Revision { get; set; }
  public int MetaRevision { get; set; }
  public bool RotationPending { get; set; }
  public Guid CreatedBy { get; set; }
  public string Role { get; set; } = null!;
  public string Status { get; set; } = null!;
  public string SealedVaultKey { get; set; } = null!;
  public int MyKeyVersion { get; set; }
  public long MemberCount { get; set; }
}
