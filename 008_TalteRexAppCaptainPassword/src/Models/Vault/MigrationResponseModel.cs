/*
 * Migration progress holder in the Models.Vault namespace; all fields are plain settable values,
 * and MigratedOn is the only nullable one.
 */
using System;

namespace TalteRex.App.Captain.Password.Models.Vault;

public class MigrationResponseModel
{
  // DeletedCount = rows removed this call; RemainingCount = legacy rows left (persisted
  // Status.RemainingCount). MigratedOn = legacy purge timestamp; null until the purge completes.
  public int DeletedCount { get; set; }
  public long RemainingCount { get; set; }
  public DateTime? MigratedOn { get; set; }
}
