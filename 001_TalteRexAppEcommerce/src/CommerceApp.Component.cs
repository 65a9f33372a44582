/*
 * The component side of the store: the constructor the host calls with the component context,
 * the install phases that create one collection per CommerceSchema entity, and the plumbing every
 * handler shares. Run turns a thrown Fail into the handler's result. Query, FindById, Insert,
 * Update and Delete go through the database provider's actions; rows come back normalised by
 * CommerceRecords, and Json columns are written as JSON text. Every write drops the storefront
 * cache. The store settings live in one Settings row under CommerceAppConstants.SettingsKey.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.App.Ecommerce.Constants;
using TalteRex.App.Ecommerce.Helpers;
using TalteRex.App.Ecommerce.Interfaces;
using TalteRex.App.Ecommerce.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.Ecommerce;

public partial class CommerceApp : TalteRexAppBase, ICommerceApp
{
    private readonly IComponentContext _componentContext;
    private readonly IHttpContextAccessor? _contextAccessor;
    private readonly ILogger<CommerceApp> _logger;

    // Storefront reads shared by every request inside one window: key -> (start, load).
    private static readonly ConcurrentDictionary<string, (DateTime At, Task<object?> Task)> StorefrontCache = new();
    private static readonly TimeSpan StorefrontCacheTtl = TimeSpan.FromSeconds(30);

    private const int MaxCartLines = 50;
    private const int MaxLineQuantity = 100;
    private const int TitleMin = 30;
    private const int TitleMax = 60;
    private const int DescriptionMin = 120;
    private const int DescriptionMax = 160;
    private const string SpecificationsSchema = "ProductSpecifications";
    private const string BackupFormat = "OBROVIK.Ecommerce";
    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);
    /// <summary>
    /// Accepts only the bare 8-4-4-4-12 hyphenated hex form in either case, so a value wrapped in
    /// braces does not match.
    /// </summary>
    private static readonly Regex GuidPattern = new("^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$", RegexOptions.Compiled);

    public CommerceApp(IComponentContext componentContext, IHttpContextAccessor contextAccessor, ILogger<CommerceApp> logger)
    {
        // Only the component context is checked for null here. The accessor and logger are stored
        // as given, and GetCurrentUserId reaches the accessor through null-conditional access.
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in CommerceApp");
        _contextAccessor = contextAccessor;
        _logger = logger;
    }

    public override string GetCode() => CommerceAppConstants.Code;

    public override void Load()
    {
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// Schema creates one collection per entity of CommerceSchema.All; Data registers each of them
    /// as owned by this component.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
    {
        // Any phase other than Schema or Data reports success without touching the database.
        if (phase is not (OBROVIKInstallationPhase.Schema or OBROVIKInstallationPhase.Data))
        {
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }

        foreach (CommerceEntity entity in CommerceSchema.All)
        {
            // The same definition feeds both phases, so the collection created in Schema and the
            // information registered in Data describe identical attributes. Each field keeps its
            // name, type, required flag and unique flag.
            CollectionDefinition definition = new()
            {
                Name = entity.Collection,
                Attributes = entity.Fields.Select(f => new AttributeInfo { Name = f.Name, Datatype = f.Type, IsRequired = f.Required, IsUnique = f.Unique }).ToList(),
                Information = new CollectionInformation { Label = entity.Key, Component = CommerceAppConstants.Code },
            };
            // Schema creates the collection from the definition, while Data records the definition
            // as collection information. Both use the same action request shape.
            APIResult result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = phase == OBROVIKInstallationPhase.Schema
                    ? Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject
                    : Actions.Get().Provider().Database().InsertCollectionInformation,
                Data = phase == OBROVIKInstallationPhase.Schema
                    ? new CreateCollectionUsingDefinitionFileObjectModel { CollectionDefinition = definition }
                    : new InsertCollectionInformationModel { CollectionDefinition = definition },
            });
            if (!result.Success)
            {
                // The first failing entity ends the loop, and its result is returned. Collections
                // already handled earlier in this phase are not undone here.
                return result;
            }
        }

        // Schema answers with COMPONENT_INSTALLED, while Data answers with DATA_PHASE_COMPLETED.
        return phase == OBROVIKInstallationPhase.Data
            ? SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult()
            : SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
    }

    public override Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        // Every uninstall phase reports success, and no collection is dropped or changed.
        return Task.FromResult(SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult());
    }

    // ------------------------------------------------------------------ plumbing

    private static CommerceAppSuccessCodes App => SuccessCodes.Get().CommerceApp();

    /// <summary>Runs one handler; a Fail thrown inside it becomes the handler's result.</summary>
    private async Task<APIResult> Run(string name, Func<Task<APIResult>> body)
    {
        try
        {
            return await body();
        }
        catch (CommerceResultException ex)
        {
            // A handler's deliberate answer is returned as built, with no logging.
            return ex.Result;
        }
        catch (Exception ex)
        {
            // Any other exception is logged with the handler name, and the caller gets the generic
            // error carrying only the exception message.
            _logger.LogError(ex, "[Commerce] {Action} failed", name);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>The exception a handler throws to answer with <paramref name="code"/>.</summary>
    private static CommerceResultException Fail(ErrorCode code, string detail = "")
    {
        // The detail is written onto the ErrorCode object that is passed in before it is wrapped,
        // so the result carries that text as its additional information.
        code.AdditionalErrorInformation = detail;
        return new CommerceResultException(code);
    }

    /// <summary>
    /// Comparisons are case-sensitive, so a slug lookup for "Shirt" does not find "shirt".
    /// </summary>
    private static DatabaseQuerySearchItem Eq(string name, object value) =>
        new() { Name = name, Value = value, Condition = AttributeCondition.Equal, CaseSensitive = true };

    /// <summary>Two values read as the same text, ignoring case and surrounding spaces.</summary>
    private static bool SameValue(object? value, object? other) =>
        string.Equals(CommerceJson.ToText(value), CommerceJson.ToText(other), StringComparison.OrdinalIgnoreCase);

    private async Task<APIResult> Database(string action, object data, bool write)
    {
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest { Action = action, Data = data });
        if (!result.Success)
        {
            // A failed write becomes SAVE_FAILED, with the provider's code and extra information
            // joined by a space and trimmed, so code "X" with empty information gives "X". A
            // failed read passes the provider's own code, message and information through.
            throw write
                ? Fail(ErrorCodes.Get().CommerceApp().SAVE_FAILED, $"{result.ErrorCode} {result.AdditionalErrorInformation}".Trim())
                : new CommerceResultException(new ErrorCode(result.ErrorCode, result.Message, result.AdditionalErrorInformation));
        }
        // The cache is cleared only after a write succeeds. Reads never clear it, and a failed
        // write throws before reaching this point.
        if (write)
        {
            ClearStorefrontCache();
        }
        return result;
    }

    private async Task<List<Dictionary<string, object?>>> Query(CommerceEntity entity, List<DatabaseQuerySearchItem>? conditions = null, SelectSettings? select = null)
    {
        APIResult result = await Database(Actions.Get().Provider().Database().GetRecords,
            new GetRecordsModel { Collection = entity.Collection, Parameters = conditions, SelectSettings = select }, false);
        // Data that is not enumerable reaches CommerceRecords.Rows as null. Each row is then
        // normalised against the entity, so callers see the same shape for every row.
        return CommerceRecords.Rows((result.Data as IEnumerable)?.Cast<object>().ToList())
            .Select(row => CommerceRecords.Normalize(entity, row)).ToList();
    }

    /// <summary>
    /// Guid.Empty returns null without a query. That is the value Checkout falls back to when a
    /// record has no id.
    /// </summary>
    private async Task<Dictionary<string, object?>?> FindById(CommerceEntity entity, Guid id) =>
        id == Guid.Empty ? null : (await Query(entity, [Eq("Id", id)])).FirstOrDefault();

    private async Task<Guid> Insert(CommerceEntity entity, Dictionary<string, object?> values, Guid? userId = null)
    {
        APIResult result = await Database(Actions.Get().Provider().Database().InsertRecord,
            new InsertRecordModel { Collection = entity.Collection, Data = ForWrite(entity, values), UserId = userId }, true);
        // A successful insert that yields no readable id is still treated as a failure, with the
        // entity key as the detail.
        return CommerceJson.InsertedId(result.Data) ?? throw Fail(ErrorCodes.Get().CommerceApp().SAVE_FAILED, entity.Key);
    }

    private async Task Update(CommerceEntity entity, Guid id, Dictionary<string, object?> values)
    {
        // ForWrite drops keys the entity does not define, so misspelt columns are ignored rather
        // than rejected.
        await Database(Actions.Get().Provider().Database().UpdateRecordById,
            new UpdateRecordByIdModel { Collection = entity.Collection, Id = id, Data = ForWrite(entity, values) }, true);
    }

    private async Task Delete(CommerceEntity entity, IEnumerable<Guid> ids)
    {
        // Empty ids and duplicates are removed, so [a, a, Empty] deletes only a. With nothing
        // left, no action runs and the cache is kept.
        List<Guid> list = ids.Where(id => id != Guid.Empty).Distinct().ToList();
        if (list.Count == 0)
        {
            return;
        }
        // The request goes straight to the action runner rather than through Database, so a
        // failure surfaces as DELETE_FAILED instead of SAVE_FAILED.
        APIResult result = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().DeleteRecordsByIds,
            Data = new DeleteRecordsByIdsModel { Collection = entity.Collection, Ids = list },
        });
        if (!result.Success)
        {
            throw Fail(ErrorCodes.Get().CommerceApp().DELETE_FAILED, $"{result.ErrorCode} {result.AdditionalErrorInformation}".Trim());
        }
        ClearStorefrontCache();
    }

    /// <summary>The entity's own columns of a row, with Json columns as JSON text.</summary>
    private static Dictionary<string, object?> ForWrite(CommerceEntity entity, Dictionary<string, object?> values)
    {
        Dictionary<string, object?> data = new();
        foreach ((string key, object? value) in values)
        {
            CommerceField? field = entity.Field(key);
            if (field is null)
            {
                continue;
            }
            // Json and JsonArray values that are not strings are serialised here. A string is
            // assumed to be JSON text already and is passed through, and null stays null.
            data[key] = field.Type is AttributeDataType.Json or AttributeDataType.JsonArray && value is not null and not string
                ? CommerceJson.Serialize(value)
                : value;
        }
        return data;
    }

    /// <summary>A stored row reduced to the entity's columns, ready to be written again.</summary>
    private static Dictionary<string, object?> ToWritable(CommerceEntity entity, Dictionary<string, object?> row) =>
        row.Where(pair => entity.Field(pair.Key) is not null).ToDictionary(pair => pair.Key, pair => pair.Value);

    /// <summary>The signed-in user's id, or Guid.Empty for a visitor.</summary>
    private Task<Guid> GetCurrentUserId()
    {
        try
        {
            // A missing HttpContext passes a null user to GetUserId. Only a TalteRexException is
            // mapped to Guid.Empty, and any other exception propagates.
            return Task.FromResult(CurrentUserRecords.GetUserId(_contextAccessor?.HttpContext?.User));
        }
        catch (TalteRexException)
        {
            return Task.FromResult(Guid.Empty);
        }
    }

    // ------------------------------------------------------------------ settings

    private async Task<Dictionary<string, object?>?> GetSettingsRow() =>
        (await Query(CommerceSchema.Settings, [Eq("Key", CommerceAppConstants.SettingsKey)])).FirstOrDefault();

    /// <summary>
    /// A missing settings row or an unreadable Value both yield default StoreSettings, so the shop
    /// runs on defaults until settings are saved.
    /// </summary>
    private static StoreSettings ParseSettings(Dictionary<string, object?>? row) =>
        row is null ? new StoreSettings() : CommerceJson.Read<StoreSettings>(CommerceRecords.Get(row, "Value")) ?? new StoreSettings();

    private async Task<StoreSettings> ReadSettings() => ParseSettings(await GetSettingsRow());

    private async Task SaveSettings(StoreSettings settings)
    {
        // The whole settings object is serialised into Value, so each save replaces every setting
        // at once.
        Dictionary<string, object?> values = new() { ["Key"] = CommerceAppConstants.SettingsKey, ["Value"] = CommerceJson.Serialize(settings) };
        // The first row under the settings key is updated in place when it has an id. Otherwise a
        // new row is inserted.
        if (await GetSettingsRow() is { } row && CommerceRecords.Id(row) is Guid id)
        {
            await Update(CommerceSchema.Settings, id, values);
        }
        else
        {
            await Insert(CommerceSchema.Settings, values);
        }
    }

    // ------------------------------------------------------------------ money

    /// <summary>Rounds to minor units (two decimals, halves away from zero).</summary>
    private static decimal Money(decimal amount) => Math.Round(amount, 2, MidpointRounding.AwayFromZero);

    /// <summary>The price a shopper pays: the sale price when it is set and below the price, else the price.</summary>
    private static decimal EffectivePrice(Dictionary<string, object?> record, decimal fallback = 0m)
    {
        // A missing or unreadable Price gives the fallback. With fallback -1 and no Price, no sale
        // can be below -1, so -1 comes back, which is how Checkout spots an unpriced variant.
        decimal price = CommerceRecords.Get(record, "Price") is { } value ? CommerceJson.ToDecimal(value, fallback) : fallback;
        decimal sale = CommerceJson.ToDecimal(CommerceRecords.Get(record, "SalePrice"), 0m);
        // A sale price counts only when it is positive and strictly lower: price 50 with sale 40
        // gives 40, with sale 60 gives 50, and with sale 0 gives 50.
        return sale > 0 && sale < price ? sale : price;
    }

    /// <summary>The undiscounted price: the higher of the price and the compare-at price.</summary>
    private static decimal RegularPrice(Dictionary<string, object?> record) =>
        Math.Max(CommerceJson.ToDecimal(CommerceRecords.Get(record, "Price"), 0m), CommerceJson.ToDecimal(CommerceRecords.Get(record, "CompareAtPrice"), 0m));

    // ------------------------------------------------------------------ text

    private static bool ContainsPhrase(string? text, string phrase) =>
        text is not null && text.Contains(phrase, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null becomes an empty string before encoding, so "&lt;b&gt;" becomes "&amp;lt;b&amp;gt;" and
    /// null becomes "".
    /// </summary>
    private static string EscapeAttr(object? value) => System.Net.WebUtility.HtmlEncode(value?.ToString() ?? "");

    private static string EscapeText(string? value) => EscapeAttr(value);

    /// <summary>Orders mixed column values: nulls first, then numbers, dates, booleans and text (ignoring case).</summary>
    private sealed class SortComparer : IComparer<object?>
    {
        /// <summary>
        /// The comparer holds no state, so one shared instance serves every sort.
        /// </summary>
        public static readonly SortComparer Instance = new();

        public int Compare(object? x, object? y)
        {
            if (x is null || y is null)
            {
                // A null sorts before any non-null value, and two nulls are equal.
                return x is null ? (y is null ? 0 : -1) : 1;
            }
            // Dates and booleans are compared natively only when both sides share the type. Mixed
            // pairs fall through to the text comparison at the end.
            if (x is DateTime dx && y is DateTime dy)
            {
                return dx.CompareTo(dy);
            }
            if (x is bool bx && y is bool by)
            {
                return bx.CompareTo(by);
            }
            // Numbers of different listed types are compared by decimal value, so int 3 sorts
            // after double 2.5. Strings are excluded even when numeric, so "10" sorts before "9".
            if (x is not string && y is not string && IsNumber(x) && IsNumber(y))
            {
                return CommerceJson.ToDecimal(x).CompareTo(CommerceJson.ToDecimal(y));
            }
            // The last case compares ToString output ignoring case, which also covers mixed pairs
            // such as a date against a number.
            return string.Compare(x.ToString(), y.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only these six types count as numbers. Others, such as byte or uint, are compared as
        /// text.
        /// </summary>
        private static bool IsNumber(object value) => value is int or long or decimal or double or float or short;
    }
}

/// <summary>A handler's answer carried out of nested calls; Run (or the host) turns it into the result.</summary>
public sealed class CommerceResultException : TalteRexException
{
    public CommerceResultException(ErrorCode errorCode) : base(errorCode)
    {
    }

    /// <summary>
    /// Each access builds a fresh APIResult from the wrapped error code.
    /// </summary>
    public APIResult Result => GetAPIResult();
}
