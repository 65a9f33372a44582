/*
 * Holds a vault's header fields plus a page of ItemResponseModel entries. Items starts as an empty
 * list, so with no items it is empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace TalteRex.App.Captain.Password.Models.Vault;

public class SyncVaultResponseModel
{
  public Guid VaultId { get; set; }
  public int Revision { get; set; }
  public int MetaRevision { get; set; }
  public string Meta { get; set; } = null!;
  public int KeyVersion { get; set; }
  public bool RotationPending { get; set; }
  public bool HasMore { get; set; }
  public List<ItemResponseModel> Items { get; set; } = new();
}
