/*
 * Data holder for one item with no logic. ItemKey and Data start null through null! and must be
 * assigned, while DeletedAtRevision is nullable beside the IsDeleted flag.
 */
using System;

namespace TalteRex.App.Captain.Password.Models.Vault;

public class ItemResponseModel
{
  public Guid Id { get; set; }
  public string ItemKey { get; set; } = null!;
  public int KeyVersion { get; set; }
  // Ciphertext only — server never stores/returns plaintext.
  public string Data { get; set; } = null!;
  public int Revision { get; set; }
  public bool IsDeleted { get; set; }
  public int? DeletedAtRevision { get; set; }
  public Guid CreatedBy { get; set; }
  public Guid LastUpdatedBy { get; set; }
}
