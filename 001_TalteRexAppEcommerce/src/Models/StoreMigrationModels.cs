/*
 * Shapes for exporting, importing and resetting a whole store. CommerceBackup groups exported rows
 * as lists of field maps keyed by entity name, and that key is looked up without regard to case.
 * An import takes the backup as raw JSON and replaces existing data by default.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TalteRex.App.Ecommerce.Models;

/// A complete, portable export of one installed store's commerce data and settings.
public sealed class CommerceBackup
{
    public string Format { get; set; } = "OBROVIK.Ecommerce";
    public int Version { get; set; } = 1;
    public DateTime ExportedAt { get; set; }
    public Dictionary<string, List<Dictionary<string, JsonElement>>> Entities { get; set; } =
        new Dictionary<string, List<Dictionary<string, JsonElement>>>(StringComparer.OrdinalIgnoreCase);
}

public sealed class ImportStoreModel
{
    public JsonElement? Backup { get; set; }
    /// <summary>
    /// ReplaceExistingData stays on unless the request explicitly sends false.
    /// </summary>
    public bool ReplaceExistingData { get; set; } = true;
}

public sealed class ResetStoreModel
{
    /// <summary>
    /// Confirm is false unless the request sends true.
    /// </summary>
    public bool Confirm { get; set; }
}
