/*
 * Holds one conflict record. Revision is its only non-nullable field and defaults to 0, while each
 * nullable field stays null unless that conflict kind sets it.
 */
using System;

namespace TalteRex.App.Captain.Password.Models.Vault;

public class ConflictResponseModel
{
  // Set for item/vault_meta conflicts.
  public Guid? VaultId { get; set; }
  // Set for an item conflict.
  public Guid? ItemId { get; set; }
  public int Revision { get; set; }
  // Set when the server's item is still live and shown raw (base64); null when the server item
  // is itself a tombstone.
  public ItemResponseModel? Item { get; set; }
  // Set for a keys conflict.
  public int? VaultRevision { get; set; }
  public int? KeysRevision { get; set; }
}
