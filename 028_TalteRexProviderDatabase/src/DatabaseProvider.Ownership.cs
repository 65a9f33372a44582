/*
 * Keeps collections declared organization-isolated actually isolated, reports what the registry
 * declares against what the database has, checks which component may use or register each
 * collection, and fills in missing owners during updates. On start,
 * EnsureRegistryIsolationColumnsAsync adds the isolation columns and sets
 * _registryHasIsolationColumns, which IsolateDeclaredCollectionsAsync needs before it does
 * anything. Ownership checks read a time-cached mode, look owners up in _collectionCache, and
 * record mismatches in the in-memory OwnershipFindings map that GetOwnershipReport returns. The
 * OwnInternalAccess flag, set through BeginOwnInternalAccess, lets the provider's own writes pass
 * the use check.
 */
using Microsoft.AspNetCore.Http;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Provider.Database.Helpers;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Dynamic;
using System.Text.Json;

namespace TalteRex.Provider.Database;

public partial class DatabaseProvider : TalteRexProviderBase, IDatabaseProvider {
  // ----- Isolate collections declared as isolated --------------------------
  //
  // On every start the provider ensures that every collection that declared
  // Isolation = Organization is actually isolated. It is NOT passive: a
  // collection that declared the isolation but whose table still has no
  // organization column is isolated right away; one that is already isolated
  // is left untouched, so a normal restart decides nothing and writes nothing.
  private async Task IsolateDeclaredCollectionsAsync() {
    try {
      // Set only by EnsureRegistryIsolationColumnsAsync once both columns exist; without them the
      // Isolation value cannot be read, so nothing is isolated.
      if (!_registryHasIsolationColumns) return;
      if (!await IsolationSwitchOnAsync()) return;
      List<Dictionary<string, object>> rows = await LoadCollectionInformationRowsAsync();
      foreach (Dictionary<string, object> row in rows) {
        string collection = row.GetValueOrDefault("Collection")?.ToString() ?? "";
        if (collection.Length == 0) continue;
        // Only an Organization declaration, compared case-insensitively, leads to isolation; None,
        // empty or any other value is left alone.
        if (!string.Equals(row.GetValueOrDefault(IsolationColumn)?.ToString(), IsolationOrganization, StringComparison.OrdinalIgnoreCase)) continue;
        string schema = await IsolationSchemaAsync(collection);
        APIResult inspection = await CallPlugin(plugin => plugin.DatabaseStatements.GetOrganizationIsolation(schema, collection));
        // Already isolated means Enabled and Policy both come back as true booleans. A failed
        // inspection, a missing key or a non-bool value all count as not isolated, and isolation
        // is applied again.
        if (inspection.Success && inspection.Data is Dictionary<string, object> state && state.GetValueOrDefault("Enabled") is bool enabled && enabled && state.GetValueOrDefault("Policy") is bool policy && policy) {
          continue;
        }
        await ApplyIsolationAsync(collection, true, schema);
      }
    } catch (Exception ex) {
      // The try wraps the whole loop, so one failing collection stops the remaining ones until the
      // next start, while the start itself carries on.
      _logger.LogWarning(ex, "[Isolation] Isolating declared collections on start");
    }
  }

  // Adds Isolation and IsolationReason to Collection Information when missing,
  // so the registry can record what was isolated and why. Runs on start.
  private async Task EnsureRegistryIsolationColumnsAsync() {
    try {
      await CallPlugin(async plugin => {
        string schema = plugin.DatabaseConstants.ResolveSchema("OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION", null);
        APIResult attributes = await plugin.DatabaseStatements.GetCollectionAttributes(schema, "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION");
        List<AttributeInfo> present = attributes.Data as List<AttributeInfo> ?? [];
        // Isolation holds a short declared value as VARCHAR and IsolationReason holds free text as
        // TEXT; both are optional so existing rows stay valid.
        foreach ((string name, AttributeDataType dataType) in new[] { (IsolationColumn, AttributeDataType.ShortText), (IsolationReasonColumn, AttributeDataType.LongText) }) {
          if (!present.Any(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))) {
            APIResult added = await plugin.DatabaseStatements.AddAttribute(schema, "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION", new AttributeInfo { Name = name, Datatype = dataType, IsRequired = false });
            _logger.LogInformation("[Isolation] Collection Information column {Column} added: {Outcome}", name, added.Success ? "ok" : $"{added.ErrorCode} {added.AdditionalErrorInformation}");
            // Returning early leaves _registryHasIsolationColumns false, so isolation on start is
            // skipped while the registry lacks a column.
            if (!added.Success) return added;
          }
        }
        // Reached both when the columns were already present and when they were just added.
        _registryHasIsolationColumns = true;
        return SuccessCodes.Get().Database().ATTRIBUTE_ADDED.GetAPIResult();
      });
      // Schema metadata is invalidated so later reads see the added columns.
      if (_registryHasIsolationColumns) await InvalidateSchemaMetaAsync();
    } catch (Exception ex) {
      _logger.LogWarning(ex, "[Isolation] Could not add the isolation columns to Collection Information");
    }
  }

  // Everything the registry knows about the isolation, and what the database
  // really has, per collection. Root only. Reads nothing it can't prove: a
  // declared collection whose table is gone shows up with TableFound = false.
  public async Task<APIResult> GetIsolationReport(object? obj) {
    try {
      // The same root check that guards isolation changes also guards this report.
      if (!MayChangeIsolation()) return ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult("Only root can see the isolation report");
      List<Dictionary<string, object>> rows = await LoadCollectionInformationRowsAsync();
      List<(string Collection, string Component, string Schema, string Isolation, string Reason)> collections = [];
      foreach (Dictionary<string, object> row in rows) {
        string collection = row.GetValueOrDefault("Collection")?.ToString() ?? "";
        if (collection.Length == 0) continue;
        collections.Add((
          collection,
          row.GetValueOrDefault("Component")?.ToString() ?? "",
          await IsolationSchemaAsync(collection),
          row.GetValueOrDefault(IsolationColumn)?.ToString() ?? "",
          row.GetValueOrDefault(IsolationReasonColumn)?.ToString() ?? ""));
      }
      // One overview call covers every schema, instead of one inspection per collection.
      APIResult found = await CallPlugin(plugin => plugin.DatabaseStatements.GetIsolationOverview(collections.Select(c => c.Schema)));
      if (!found.Success) return found;
      // Entries are keyed "Schema.Collection". If the plugin returns the same table twice, the
      // first entry wins, so ToDictionary does not throw on a duplicate key.
      Dictionary<string, Dictionary<string, object>> observed =
        (found.Data as List<Dictionary<string, object>> ?? [])
          .GroupBy(t => $"{t.GetValueOrDefault("Schema")}.{t.GetValueOrDefault("Collection")}", StringComparer.Ordinal)
          .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
      List<Dictionary<string, object>> report = [];
      foreach ((string collection, string component, string schema, string declared, string reason) in collections.OrderBy(c => c.Collection, StringComparer.Ordinal)) {
        observed.TryGetValue(schema + "." + collection, out Dictionary<string, object>? state);
        // A missing table or a missing key reads as false for each flag.
        bool hasColumn = state?.GetValueOrDefault("HasOrganizationColumn") is bool c && c;
        bool enabled = state?.GetValueOrDefault("Enabled") is bool e && e;
        bool policy = state?.GetValueOrDefault("Policy") is bool p && p;
        bool isolated = enabled && policy;
        string status;
        // The first matching case wins. Isolated but declared None is Inconsistent, and any other
        // isolated table is Isolated; after that the declaration decides. An undeclared table with
        // an organization column is NeedsDecision, and everything else is NotApplicable. Example:
        // declared Organization with Enabled true and Policy false gives DeclaredNotIsolated.
        if (isolated && string.Equals(declared, IsolationNone, StringComparison.OrdinalIgnoreCase)) status = "Inconsistent";
        else if (isolated) status = "Isolated";
        else if (string.Equals(declared, IsolationNone, StringComparison.OrdinalIgnoreCase)) status = "DeclaredGlobal";
        else if (string.Equals(declared, IsolationOrganization, StringComparison.OrdinalIgnoreCase)) status = "DeclaredNotIsolated";
        else if (hasColumn) status = "NeedsDecision";
        else status = "NotApplicable";
        report.Add(new Dictionary<string, object> {
          ["Collection"] = collection,
          ["Component"] = component,
          ["Schema"] = schema,
          [IsolationColumn] = declared,
          [IsolationReasonColumn] = reason,
          ["HasOrganizationColumn"] = hasColumn,
          ["Isolated"] = isolated,
          ["Status"] = status,
          ["TableFound"] = state is not null
        });
      }
      // Summary counts the rows per status. For example, three Isolated rows and one Inconsistent
      // row give {Isolated: 3, Inconsistent: 1}; a status with no rows does not appear.
      return SuccessCodes.Get().Database().DATA_LOADED.GetAPIResult(new Dictionary<string, object> {
        ["Summary"] = report.GroupBy(r => (string)r["Status"]).ToDictionary(g => g.Key, g => g.Count()),
        ["Collections"] = report
      });
    } catch (TalteRexException ex) {
      return ex.GetAPIResult();
    } catch (Exception ex) {
      return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
    }
  }

  // ----- Collection ownership ----------------------------------------------
  //
  // Every Components protocol request identifies its caller: the core says
  // which component is acting (ActionCallerContextAccessor). Every use of a
  // collection and every registration under a component's prefix is checked
  // against the owner declared in Collection Information; a mismatch is
  // recorded and logged, and in enforce mode it is refused.
#if false // repeat: the build takes OwnershipFinding from DatabaseProvider.SharedState.cs
  private sealed record OwnershipFinding(string Caller, string Collection, string Owner, bool HasSystemBinding, bool Refused, long Count, DateTime FirstSeen, DateTime LastSeen);
#endif

  /// <summary>
  /// Sets OwnInternalAccess and passes the earlier value to the returned scope, which callers wrap
  /// in using around provider-internal writes. While the flag is set, CheckCollectionOwnershipAsync
  /// returns null for every collection.
  /// </summary>
  private static IDisposable BeginOwnInternalAccess() {
    bool previous = OwnInternalAccess.Value;
    OwnInternalAccess.Value = true;
    return new OwnInternalAccessScope(previous);
  }

  /// <summary>
  /// A null result allows the call, and a non-null result is the refusal to return instead. Only
  /// plugin callers are checked; core callers, calls without a context, exempt components and blank
  /// collection names pass.
  /// </summary>
  private async Task<APIResult?> CheckCollectionOwnershipAsync(string collection, BindingAccessFlags callerFlags) {
    ActionCallerContext? caller = ActionCallerContextAccessor.CurrentContext;
    if (string.IsNullOrWhiteSpace(collection) || OwnInternalAccess.Value || caller is null || caller.Type != CallerType.Component || OwnershipExemptCallers.Contains(caller.ComponentCode)) return null;
    // The mode is read before the owner lookup, so in off mode no lookup happens.
    string mode = await GetOwnershipModeAsync();
    if (mode == OwnershipModeOff) return null;
    string? owner = await _collectionCache.GetComponentAsync(collection, LoadCollectionInformationRowsAsync);
    // Example: caller ABC passes when the declared owner is ABC, or when it is the code of the
    // provider that ABC implements.
    if (OwnerMatchesCaller(owner, caller.ComponentCode)) return null;
    // Example: with a blank owner and collection ABC_ITEMS, caller ABC passes as a fresh install.
    if (ClaimsUnregistered(owner, collection, caller.ComponentCode)) return null;

    // A SYSTEM binding lets a caller reach any collection by design.
    BindingAccessFlags currentFlags = CurrentCallerFlags();
    // The flags are measured from the current context here, not taken from the callerFlags
    // argument.
    if (currentFlags.CanAccessSystemBinding) return null;
    bool enforce = mode == OwnershipModeEnforce;

    // In log mode the mismatch is recorded and the call still proceeds, because null is returned.
    RecordOwnershipFinding(caller.ComponentCode, collection, owner, currentFlags.CanAccessSystemBinding, refused: enforce);
    return enforce ? ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult($"{caller.ComponentCode} does not own {collection}") : null;
  }

  // The caller's own flags, measured here because this provider also runs
  // without the protocol's binding flags (its own internal database work).
  private static BindingAccessFlags CurrentCallerFlags() => BindingAccessHelper.ResolveCallerFlags(ActionCallerContextAccessor.CurrentContext);

  // A collection the provider manages for its own bookkeeping.
  private static bool IsOwnTable(string collection) => string.Equals(collection, "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION", StringComparison.OrdinalIgnoreCase) || string.Equals(collection, "OBROVIK_PROVIDER_DATABASE_BINDINGS", StringComparison.OrdinalIgnoreCase);

  // A component's own collection nobody has declared yet: the common state
  // right after a component first installs. It is claimed by the caller's
  // own prefix.
  private static bool ClaimsUnregistered(string? owner, string collection, string callerCode) => string.IsNullOrWhiteSpace(owner) && !string.IsNullOrWhiteSpace(collection) && collection.StartsWith(callerCode + "_", StringComparison.Ordinal);

  // A plugin's collections are declared with its implemented provider's code
  // as the declared owner, so both spellings count as the caller's own.
  private static bool OwnerMatchesCaller(string? owner, string callerCode) {
    // A blank owner never matches, so undeclared collections fall through to ClaimsUnregistered.
    if (string.IsNullOrWhiteSpace(owner)) return false;
    // Ordinal comparison, so an owner "abc" does not match caller "ABC".
    return string.Equals(owner, callerCode, StringComparison.Ordinal) || string.Equals(owner, ComponentPermissionsLookup.GetImplementedProvider(callerCode), StringComparison.Ordinal);
  }

  // Registration under another component's prefix, or a change of an
  // existing declaration's owner.
  private async Task<APIResult?> CheckDeclaredOwnerAsync(string? declaredOwner, string? collection) {
    ActionCallerContext? caller = ActionCallerContextAccessor.CurrentContext;
    // Unlike the use check, this check does not consult OwnInternalAccess.
    if (caller is null || caller.Type != CallerType.Component || OwnershipExemptCallers.Contains(caller.ComponentCode)) return null;
    string mode = await GetOwnershipModeAsync();
    if (mode == OwnershipModeOff) return null;
    // A blank collection means the whole prefix of declaredOwner is being registered, so the
    // finding names that prefix and no current owner is looked up.
    string target = string.IsNullOrWhiteSpace(collection) ? $"(all collections of {declaredOwner})" : collection;
    string? currentOwner = string.IsNullOrWhiteSpace(collection) ? null : await _collectionCache.GetComponentAsync(collection, LoadCollectionInformationRowsAsync);

    // Ordinal comparison, so a null or differently cased declared owner counts as claiming another
    // component's collection.
    bool ownerClaimed = !OwnerMatchesCaller(declaredOwner, caller.ComponentCode);
    // A blank current owner is not a change. Example: caller ABC declaring owner ABC for a
    // collection already owned by XYZ is flagged, and XYZ is recorded as the owner.
    bool changesOwner = !string.IsNullOrWhiteSpace(currentOwner) && !OwnerMatchesCaller(currentOwner, caller.ComponentCode);
    if (!ownerClaimed && !changesOwner) return null;
    bool enforce = mode == OwnershipModeEnforce;

    // The "schema: " prefix keeps registration findings apart from use findings for the same
    // collection in OwnershipFindings.
    RecordOwnershipFinding(caller.ComponentCode, $"schema: {target}", changesOwner ? currentOwner : declaredOwner, CurrentCallerFlags().CanAccessSystemBinding, refused: enforce);
    return enforce ? ErrorCodes.Get().Database().NOT_AUTHORIZED.GetAPIResult($"{caller.ComponentCode} cannot register or change {target}") : null;
  }

  private void RecordOwnershipFinding(string caller, string collection, string owner, bool hasSystemBinding, bool refused) {
    // There is one finding per caller and collection; repeats only raise Count and move LastSeen.
    string key = caller + "|" + collection;
    bool isNew = false;
    OwnershipFinding finding = OwnershipFindings.AddOrUpdate(key,
      _ => { isNew = true; return new OwnershipFinding(caller, collection, owner, hasSystemBinding, refused, 1, DateTime.UtcNow, DateTime.UtcNow); },
      (_, existing) => existing with { Owner = owner, Refused = refused, Count = existing.Count + 1, LastSeen = DateTime.UtcNow });
    // Warns only when the add path ran, so a repeated mismatch does not flood the log.
    if (isNew) _logger.LogWarning("[Ownership] {Outcome}: {Caller} used {Collection} owned by {Owner} (CAN_ACCESS_SYSTEM_BINDING={SystemBinding})",
      refused ? "REFUSED" : "would refuse", finding.Caller, finding.Collection, string.IsNullOrWhiteSpace(finding.Owner) ? "(no owner)" : finding.Owner, finding.HasSystemBinding);
  }

  private async Task<string> GetOwnershipModeAsync() {
    // The mode is cached for OwnershipModeRefresh. The timestamp is set before the read, so a
    // failing read is retried only after that period, not on every call.
    if (DateTime.UtcNow - _ownershipModeReadAt < OwnershipModeRefresh) return _ownershipMode;
    _ownershipModeReadAt = DateTime.UtcNow;
    try {
      string? configured = (await _componentContext.Config.GetConfig(GetCode(), OwnershipModeKey))?.ToString()?.Trim().ToLowerInvariant();
      // The value is trimmed and lowercased; anything other than the enforce or off values,
      // including a missing setting, means log mode.
      _ownershipMode = configured is OwnershipModeEnforce or OwnershipModeOff ? configured : OwnershipModeLog;
    } catch (Exception ex) {
      // The check must not fail because the mode could not be read; fall back
      // to log mode and read again once the cache has expired.
      _logger.LogDebug(ex, "[Ownership] Could not read {Key}; using log mode", OwnershipModeKey);
      _ownershipMode = OwnershipModeLog;
    }
    return _ownershipMode;
  }

  // Everything recorded since the last start, and the current mode.
  public async Task<APIResult> GetOwnershipReport(object? obj) {
    string mode = await GetOwnershipModeAsync();
    // The most frequent findings come first, with ties ordered by caller name, ordinally.
    List<OwnershipFinding> findings = [.. OwnershipFindings.Values.OrderByDescending(f => f.Count).ThenBy(f => f.Caller, StringComparer.Ordinal)];
    return SuccessCodes.Get().Database().DATA_LOADED.GetAPIResult(new { Mode = mode, Findings = findings });
  }

  // -------------------------------------------------------------------------

  public override async Task<APIResult> InstallUpdate(IComponentContext componentContext, string? currentVersion = null, string? targetVersion = null) {
    try {
      // The version arguments are only logged; owner filling runs on every update.
      int filled = await FillMissingCollectionOwnersAsync();
      _logger.LogInformation("[DatabaseUpdate] {From} → {To}: collection owners filled in: {Count}", currentVersion, targetVersion, filled);
      return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
    } catch (TalteRexException ex) {
      _logger.LogError("[DatabaseUpdate] {Message}", ex.Message);
      return ex.GetAPIResult();
    } catch (Exception ex) {
      _logger.LogError("[DatabaseUpdate] {Message}", ex.Message);
      return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
    }
  }

  // Only rows with an empty owner are touched: whatever a deployment declared
  // deliberately keeps its value. Returns the number of rows that had nobody.
  private async Task<int> FillMissingCollectionOwnersAsync() {
    int filled = 0;
    foreach (Dictionary<string, object> row in await LoadCollectionInformationRowsAsync()) {
      string collection = row.GetValueOrDefault("Collection")?.ToString() ?? "";
      if (collection.Length == 0) continue;
      if (!string.IsNullOrEmpty(row.GetValueOrDefault("Component")?.ToString())) continue;
      // The first KnownCollectionOwners entry whose prefix matches, ignoring case, wins, so list
      // order decides between overlapping prefixes. With no match the row stays empty.
      string? owner = KnownCollectionOwners.Where(k => collection.StartsWith(k.Prefix, StringComparison.OrdinalIgnoreCase)).Select(k => k.Owner).FirstOrDefault();
      if (owner is null) continue;
      // Marks the write as the provider's own, so CheckCollectionOwnershipAsync neither records
      // nor refuses it.
      using (BeginOwnInternalAccess()) {
        APIResult result = await UpdateRecordsByConditions(new UpdateRecordsByConditionsModel { Collection = "OBROVIK_PROVIDER_DATABASE_COLLECTION_INFORMATION", Data = new Dictionary<string, object> { { "Component", owner } }, Parameters = [new DatabaseQuerySearchItem { CaseSensitive = false, Condition = AttributeCondition.Equal, Name = "Collection", Value = collection }] });
        // Throwing stops the loop. Rows already written stay filled, the final reload and
        // invalidation are skipped, and InstallUpdate turns the exception into a GENERIC error
        // result.
        if (!result.Success) throw new InvalidOperationException($"{collection}: {result.ErrorCode} {result.Message}");
      }
      _logger.LogInformation("[DatabaseUpdate] {Collection}: owner set to {Owner}", collection, owner);
      filled++;
    }
    // The rows are read again and schema metadata is invalidated only when an owner was actually
    // set.
    if (filled > 0) {
      await LoadCollectionInformationRowsAsync();
      await InvalidateSchemaMetaAsync();
    }
    return filled;
  }
}
