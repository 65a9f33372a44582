/*
 * Legacy entry holder declared in the Models.Vault namespace. Name starts null through null! and
 * must be set, while the other strings may stay null.
 */
using System;

namespace TalteRex.App.Captain.Password.Models.Vault;

public class LegacyPasswordResponseModel
{
  public Guid Id { get; set; }
  public string Name { get; set; } = null!;
  public string? Url { get; set; }
  public string? Username { get; set; }
  // Returned ENCRYPTED exactly as stored. Client must decrypt with user _dek.
  public string? Password { get; set; }
  public string? Folder { get; set; }
  public string? Note { get; set; }
}
