/*
 * Per-item result holder; ErrorCode and CurrentRevision are nullable, so either may be absent.
 */
using System;

namespace TalteRex.App.Captain.Password.Models.Vault;

public class ItemOutcomeResponseModel
{
  public Guid Id { get; set; }
  public bool Applied { get; set; }
  public string? ErrorCode { get; set; }
  public int? CurrentRevision { get; set; }
}
