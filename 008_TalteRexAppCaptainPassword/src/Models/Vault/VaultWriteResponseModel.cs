/*
 * Result holder for a write. Outcomes starts null through null!, so single-item and vault_meta
 * writes that never assign it leave it null there, and KeyVersion and RotationPending default to 0
 * and false when unset.
 */
using System;
using System.Collections.Generic;

namespace TalteRex.App.Captain.Password.Models.Vault;

public class VaultWriteResponseModel
{
  public Guid VaultId { get; set; }
  // Single-item operations only.
  public Guid? ItemId { get; set; }
  public int Revision { get; set; }
  // Single-vault item/vault_meta operations; KeyVersion/RotationPending live at the top level,
  // not on Outcomes[] (which carries only per-item applied/conflict/error_code/current_revision).
  public int KeyVersion { get; set; }
  public bool RotationPending { get; set; }
  // Multi-item batch operations only.
  public List<ItemOutcomeResponseModel> Outcomes { get; set; } = null!;
}
