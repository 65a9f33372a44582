/*
 * Routes payment-gateway requests from loosely typed input to a registered gateway plugin and
 * returns each plugin's APIResult. Each payment and product operation deserializes its object
 * argument into a request model, may validate or enrich it, and passes a lambda to CallPlugin.
 * CallPlugin picks the plugin by requested code, then the configured default, then the first
 * registered one, and turns exceptions into error results. Payment and product creation also
 * re-read the raw dictionary to recover line-item names, amounts, descriptions and metadata that
 * the typed model left empty. Saved-card charges and billing-portal sessions are gated on who the
 * caller is.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Payment.Gateway;
using TalteRex.Provider.Payment.Gateway.extensions;
using Microsoft.Extensions.Logging;

namespace TalteRex.Provider.Payment.Gateway;

/// <summary>
/// The two injected services are the only fields, so calls share nothing but the component context
/// and logger.
/// </summary>
public class PaymentGatewayProvider : TalteRexProviderBase, IPaymentGatewayProvider
{
    private readonly IComponentContext _componentContext;
    private readonly ILogger<PaymentGatewayProvider> _logger;

    public override bool IsRequired => true;

    public PaymentGatewayProvider(
        IComponentContext componentContext,
        ILogger<PaymentGatewayProvider> logger)
    {
        // A missing dependency fails construction at once with InvalidOperationException, so later
        // methods use both fields without null checks.
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in PaymentGatewayProvider.");
        _logger = logger ?? throw new InvalidOperationException("Logger must be provided via factory in PaymentGatewayProvider.");
    }

    /// <summary>
    /// Central dispatch used by every operation: func receives the chosen plugin and its result is
    /// returned unchanged. Any exception thrown while listing plugins or inside func is logged with
    /// the outer exception. It is then returned as a generic error built from the inner exception's
    /// message, unwrapped one level only.
    /// </summary>
    public async Task<APIResult> CallPlugin(
        string? pluginCode,
        Func<IPaymentGatewayProviderPlugin, Task<APIResult>> func)
    {
        try
        {
            // Materialized once so the emptiness check, the code lookup and the first-plugin
            // fallback all see the same set of gateway plugins.
            var plugins = _componentContext.GetProviderPlugins()
                .OfType<IPaymentGatewayProviderPlugin>()
                .ToList();

            // With no gateway plugins registered, no fallback can help, so not-found is returned
            // before any selection.
            if (!plugins.Any())
            {
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult("");
            }

            IPaymentGatewayProviderPlugin? selected = null;
            if (!string.IsNullOrEmpty(pluginCode))
            {
                // An exact, case-sensitive comparison against the plugin's code. A plugin without
                // that interface never matches, and an unknown code does not fail here but falls
                // through to the default.
                selected = plugins.FirstOrDefault(p => (p as ITalteRexPlugin)?.GetCode() == pluginCode);
            }

            // Example: code "x" with no match, and a configured default that is not a gateway
            // plugin, ends up on plugins[0].
            selected ??= _componentContext.GetProviderDefaultPlugin() as IPaymentGatewayProviderPlugin;
            selected ??= plugins.First();

            if (selected == null)
            {
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult("");
            }

            return await func(selected);
        }
        catch (Exception ex)
        {
            // Only one level of InnerException is unwrapped for the returned text.
            var innerEx = ex.InnerException ?? ex;
            _logger.LogError(ex, "Payment gateway plugin call failed");
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + innerEx.Message);
        }
    }

    public async Task<APIResult> CreatePayment(object obj)
    {
        // Normalization replaces the deserialized line items with trimmed, defaulted copies,
        // possibly filled from the raw input. A request that fails to deserialize skips it and
        // gets the invalid-request error below.
        var requestData = obj.DeserializeSingleValue<CreatePaymentRequestModel>();
        if (requestData != null)
        {
            requestData.LineItems = NormalizeCreatePaymentLineItems(requestData.LineItems, obj);
        }
        if (requestData == null)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Invalid request.");
        }

        return await CallPlugin(requestData.Plugin, async (plugin) =>
        {
            return await plugin.CreatePayment(requestData);
        });
    }

    /// <summary>
    /// Typed line items win when present, and each is paired with the raw entry at the same index.
    /// Only when the typed list is null or empty are the raw entries deserialized afresh. If
    /// neither yields anything, the original null or empty list comes back unchanged. Entries that
    /// are neither catalog nor dynamic items are dropped, so the result can be shorter than the
    /// input.
    /// </summary>
    private static List<PaymentLineItemModel>? NormalizeCreatePaymentLineItems(
        List<PaymentLineItemModel>? lineItems,
        object obj)
    {
        var rawLineItems = GetRawLineItems(obj);

        if (lineItems != null && lineItems.Count > 0)
        {
            return lineItems
                .Select((item, index) => MapNormalizedLineItem(item, rawLineItems, index))
                .Where(item => item != null)
                .Select(item => item!)
                .ToList();
        }

        if (rawLineItems == null || rawLineItems.Count == 0)
        {
            return lineItems;
        }

        // Second attempt that reads items straight from the raw list, for input whose typed
        // LineItems came back empty.
        var deserializedLineItems = rawLineItems.DeserializeListValue<PaymentLineItemModel>();
        if (deserializedLineItems == null || deserializedLineItems.Count == 0)
        {
            return lineItems;
        }

        return deserializedLineItems
            .Select((item, index) => MapNormalizedLineItem(item, rawLineItems, index))
            .Where(item => item != null)
            .Select(item => item!)
            .ToList();
    }

    /// <summary>
    /// A catalog item is identified solely by a non-blank PriceId; its name and amount are not
    /// checked.
    /// </summary>
    private static bool IsCatalogLineItem(PaymentLineItemModel item) =>
        !string.IsNullOrWhiteSpace(item.PriceId);

    /// <summary>
    /// A dynamic item needs no PriceId but both a non-blank name and an amount strictly above zero.
    /// An amount of 0, or none at all, disqualifies it.
    /// </summary>
    private static bool IsDynamicLineItem(PaymentLineItemModel item) =>
        !IsCatalogLineItem(item)
        && !string.IsNullOrWhiteSpace(item.Name)
        && item.Amount.HasValue
        && item.Amount.GetValueOrDefault() > 0m;

    /// <summary>
    /// Builds a cleaned copy instead of changing the input, filling a blank Name or Description and
    /// a non-positive Amount from the raw entry at the same index. Example: Name " Tee ", Amount 0,
    /// no PriceId, Quantity 0 and raw Amount "19.99" give Name "Tee", Amount 19.99 and Quantity 1.
    /// That qualifies as dynamic and is kept. The same item with no raw amount returns null.
    /// </summary>
    private static PaymentLineItemModel? MapNormalizedLineItem(
        PaymentLineItemModel item,
        List<object>? rawLineItems,
        int index)
    {
        if (item == null)
        {
            return null;
        }

        // Blank image entries are removed and the rest trimmed. An empty result becomes null
        // below, so plugins see real images or none.
        var images = item.Images
            ?.Where(image => !string.IsNullOrWhiteSpace(image))
            .Select(image => image.Trim())
            .ToList();

        // Assumes the typed and raw lists share an order. An out-of-range index just means no raw
        // fallback.
        var rawLineItem = rawLineItems != null && index >= 0 && index < rawLineItems.Count
            ? rawLineItems[index]
            : null;

        var name = string.IsNullOrWhiteSpace(item.Name) ? null : item.Name.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            name = ExtractStringFromRawLineItem(rawLineItem, "Name");
        }

        var amount = item.Amount;
        // Zero and negative amounts are treated like a missing one, so a raw value can replace
        // them.
        if (amount is null or <= 0m)
        {
            amount = ExtractDecimalFromRaw(rawLineItem, "Amount");
        }

        var normalized = new PaymentLineItemModel
        {
            PriceId = string.IsNullOrWhiteSpace(item.PriceId) ? null : item.PriceId.Trim(),
            ProductId = item.ProductId,
            Name = name,
            Description = string.IsNullOrWhiteSpace(item.Description) ? ExtractStringFromRawLineItem(rawLineItem, "Description") : item.Description,
            Amount = amount,
            Images = images is { Count: > 0 } ? images : null,
            Quantity = item.Quantity > 0 ? item.Quantity : 1,
            Metadata = ResolveLineItemMetadata(item.Metadata, rawLineItems, index)
        };

        return IsCatalogLineItem(normalized) || IsDynamicLineItem(normalized)
            ? normalized
            : null;
    }

    /// <summary>
    /// Raw items exist only when the caller passed a Dictionary&lt;string, object&gt; with an
    /// exact-case "LineItems" key. Any other shape yields null and disables every raw fallback.
    /// </summary>
    private static List<object>? GetRawLineItems(object obj)
    {
        if (obj is not Dictionary<string, object> data
            || !data.TryGetValue("LineItems", out var raw)
            || raw == null)
        {
            return null;
        }

        return CoerceToMutableList(raw);
    }

    /// <summary>
    /// Example: typed {a:"1", b:"2"} and raw {a:"9"} merge to {a:"9", b:"2"}, because the raw map
    /// is passed as primary. Without a matching raw entry, the typed map comes back as a copy, or
    /// null when empty.
    /// </summary>
    private static Dictionary<string, string>? ResolveLineItemMetadata(
        Dictionary<string, string>? metadata,
        List<object>? rawLineItems,
        int index)
    {
        var normalized = NormalizeLineItemMetadata(metadata);
        if (rawLineItems == null || index < 0 || index >= rawLineItems.Count)
        {
            return normalized;
        }

        var raw = rawLineItems[index];
        var rawMetadata = ExtractMetadataFromRawLineItem(raw);
        return MergeLineItemMetadata(rawMetadata, normalized);
    }

    /// <summary>
    /// The "Metadata" key is looked up in the generic dictionary first, then in a non-generic
    /// IDictionary.
    /// </summary>
    private static Dictionary<string, string>? ExtractMetadataFromRawLineItem(object? rawLineItem)
    {
        if (rawLineItem is Dictionary<string, object> dictionary
            && dictionary.TryGetValue("Metadata", out var rawMetadata))
        {
            return NormalizeLineItemMetadata(rawMetadata);
        }

        if (rawLineItem is IDictionary legacyDictionary
            && legacyDictionary.Contains("Metadata"))
        {
            return NormalizeLineItemMetadata(legacyDictionary["Metadata"]);
        }

        return null;
    }

    /// <summary>
    /// Turns each supported metadata shape into a new string map. Empty results and unsupported
    /// types give null, so callers can treat null as no metadata. Object-valued entries are
    /// converted with ToString and dropped when null or blank.
    /// </summary>
    private static Dictionary<string, string>? NormalizeLineItemMetadata(object? rawMetadata)
    {
        if (rawMetadata == null)
        {
            return null;
        }

        if (rawMetadata is Dictionary<string, string> dictionary)
        {
            return dictionary.Count > 0
                ? new Dictionary<string, string>(dictionary)
                : null;
        }

        if (rawMetadata is IDictionary<string, string> genericDictionary)
        {
            return genericDictionary.Count > 0
                ? genericDictionary.ToDictionary(pair => pair.Key, pair => pair.Value)
                : null;
        }

        if (rawMetadata is IDictionary<string, object> objectDictionary)
        {
            var meta = objectDictionary
                .Where(pair => pair.Value != null && !string.IsNullOrWhiteSpace(pair.Value.ToString()))
                .ToDictionary(pair => pair.Key, pair => pair.Value.ToString()!);

            return meta.Count > 0 ? meta : null;
        }

        // In a JSON object, a string property gives its unquoted text and other kinds give their
        // raw JSON text, and blank strings are skipped. Arrays, strings and other non-object
        // elements yield null.
        if (rawMetadata is JsonElement jsonElement)
        {
            if (jsonElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            var meta = jsonElement.EnumerateObject()
                .Where(property => !string.IsNullOrWhiteSpace(property.Value.ToString()))
                .ToDictionary(property => property.Name, property => property.Value.ToString());

            return meta.Count > 0 ? meta : null;
        }

        return null;
    }

    /// <summary>
    /// Primary entries win on a key collision, because secondary keys are only added when absent.
    /// Keys compare ordinally, so "sku" and "SKU" stay separate. Returns null when both inputs are
    /// null or empty.
    /// </summary>
    private static Dictionary<string, string>? MergeLineItemMetadata(
        Dictionary<string, string>? primary,
        Dictionary<string, string>? secondary)
    {
        if ((primary == null || primary.Count == 0)
            && (secondary == null || secondary.Count == 0))
        {
            return null;
        }

        var merged = primary != null
            ? new Dictionary<string, string>(primary, StringComparer.Ordinal)
            : new Dictionary<string, string>(StringComparer.Ordinal);

        if (secondary != null)
        {
            foreach (var pair in secondary)
            {
                merged.TryAdd(pair.Key, pair.Value);
            }
        }

        return merged.Count > 0 ? merged : null;
    }

    /// <summary>
    /// A List&lt;object&gt; is returned as the same instance and any other IList is copied into a
    /// new list. A non-list value, such as a single dictionary, becomes a one-element list, so
    /// index 0 can still supply raw fallbacks.
    /// </summary>
    private static List<object>? CoerceToMutableList(object rawLineItems)
    {
        if (rawLineItems is List<object> list)
        {
            return list;
        }

        if (rawLineItems is IList legacyList)
        {
            return legacyList.Cast<object>().ToList();
        }

        return new List<object> { rawLineItems };
    }

    /// <summary>
    /// Returns the trimmed text of a non-blank value under the key, trying the generic dictionary
    /// and then the non-generic one. A non-dictionary entry or a blank value gives null.
    /// </summary>
    private static string? ExtractStringFromRawLineItem(object? rawLineItem, string key)
    {
        if (rawLineItem == null || string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        if (rawLineItem is Dictionary<string, object> dictionary
            && dictionary.TryGetValue(key, out var value)
            && !string.IsNullOrWhiteSpace(value?.ToString()))
        {
            return value!.ToString()!.Trim();
        }

        if (rawLineItem is IDictionary legacyDictionary
            && legacyDictionary.Contains(key)
            && !string.IsNullOrWhiteSpace(legacyDictionary[key]?.ToString()))
        {
            return legacyDictionary[key]!.ToString()!.Trim();
        }

        return null;
    }

    /// <summary>
    /// Accepts JSON numbers, numeric JSON strings and any other value whose ToString parses with
    /// invariant culture and NumberStyles.Number. Example: "1,234.50" parses to 1234.50. A JSON
    /// bool or object yields null.
    /// </summary>
    private static decimal? ExtractDecimalFromRaw(object? raw, string key)
    {
        if (raw == null || string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        object? value = null;
        if (raw is Dictionary<string, object> d && d.TryGetValue(key, out var dictValue))
        {
            value = dictValue;
        }
        else if (raw is IDictionary legacyDict && legacyDict.Contains(key))
        {
            value = legacyDict[key];
        }

        if (value == null)
        {
            return null;
        }

        if (value is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Number && element.TryGetDecimal(out var decimalValue))
            {
                return decimalValue;
            }

            if (element.ValueKind == JsonValueKind.String
                && decimal.TryParse(element.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
            {
                return parsed;
            }

            return null;
        }

        return decimal.TryParse(value.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var fromString)
            ? fromString
            : null;
    }

    /// <summary>
    /// Fills a blank Name and a missing or non-positive Amount from the raw dictionary. It does
    /// nothing for a null request or non-dictionary input. A null raw Name becomes an empty string.
    /// A JSON amount that is neither a number nor a numeric string leaves Amount untouched.
    /// </summary>
    private static void NormalizeCreateProductRequest(CreateProductRequestModel? request, object obj)
    {
        if (request == null || obj is not Dictionary<string, object> data)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(request.Name) && data.TryGetValue("Name", out var rawName))
        {
            request.Name = rawName?.ToString() ?? "";
        }

        if (request.Amount is null or <= 0m && data.TryGetValue("Amount", out var rawAmount) && rawAmount != null)
        {
            if (rawAmount is JsonElement element)
            {
                if (element.ValueKind == JsonValueKind.Number && element.TryGetDecimal(out var value))
                {
                    request.Amount = value;
                    // Amount is handled last, so these early returns skip nothing now. Any step
                    // added after this block would be skipped on these paths.
                    return;
                }

                if (element.ValueKind == JsonValueKind.String
                    && decimal.TryParse(element.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
                {
                    request.Amount = parsed;
                    return;
                }
            }
            else if (decimal.TryParse(rawAmount.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var fromString))
            {
                request.Amount = fromString;
            }
        }
    }

    /// <summary>
    /// Even a request that fails to deserialize is forwarded, with an empty session id, null
    /// options and plugin selection by fallback.
    /// </summary>
    public async Task<APIResult> VerifyPayment(object obj)
    {
        var requestData = obj.DeserializeSingleValue<VerifyPaymentRequestModel>();
        var options = requestData?.Options;
        if (!string.IsNullOrWhiteSpace(requestData?.TransactionId))
        {
            // TransactionId is written into the request's own Options map when one exists,
            // otherwise into a new one. It overwrites any "transactionId" entry already there.
            options ??= [];
            options["transactionId"] = requestData.TransactionId;
        }

        return await CallPlugin(requestData?.Plugin, async (plugin) =>
        {
            return await plugin.VerifyPayment(requestData?.SessionId ?? "", options);
        });
    }

    /// <summary>
    /// No validation happens here: a missing request or id reaches the plugin as an empty string
    /// with null options.
    /// </summary>
    public async Task<APIResult> RefundPayment(object obj)
    {
        var requestData = obj.DeserializeSingleValue<RefundPaymentRequestModel>();
        return await CallPlugin(requestData?.Plugin, async (plugin) =>
        {
            return await plugin.RefundPayment(requestData?.PaymentId ?? "", requestData?.Options);
        });
    }

    public async Task<APIResult> GetPayment(object obj)
    {
        var requestData = obj.DeserializeSingleValue<GetPaymentRequestModel>();
        return await CallPlugin(requestData?.Plugin, async (plugin) =>
        {
            return await plugin.GetPayment(requestData?.PaymentId ?? "", requestData?.Options);
        });
    }

    public async Task<APIResult> CancelPayment(object obj)
    {
        var requestData = obj.DeserializeSingleValue<CancelPaymentRequestModel>();
        return await CallPlugin(requestData?.Plugin, async (plugin) =>
        {
            return await plugin.CancelPayment(requestData?.PaymentId ?? "", requestData?.Options);
        });
    }

    public async Task<APIResult> AbandonCheckout(object obj)
    {
        var requestData = obj.DeserializeSingleValue<AbandonCheckoutRequestModel>();
        return await CallPlugin(requestData?.Plugin, async (plugin) =>
        {
            return await plugin.AbandonCheckout(requestData?.SessionId ?? "");
        });
    }

    public async Task<APIResult> GetHistory(object obj)
    {
        var requestData = obj.DeserializeSingleValue<GetHistoryRequestModel>();
        // Unlike the other lookups, a request that fails to deserialize is rejected before any
        // plugin is chosen.
        if (requestData == null)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Invalid request.");
        }

        return await CallPlugin(requestData.Plugin, async (plugin) =>
        {
            return await plugin.GetHistory(requestData.UserId, requestData.StoreId);
        });
    }

    public async Task<APIResult> ChargeSavedPaymentMethod(object obj)
    {
        // The caller is checked before the body is read. Two callers are allowed: a component
        // whose code matches the fixed digital-wallet code case-insensitively, or a user caller
        // whose ComponentCode parses as a Guid the environment reports as root. A missing caller
        // context is rejected.
        var callerContext = ActionCallerContextAccessor.CurrentContext;
        var isDigitalWalletCaller = callerContext != null
            && callerContext.Type == CallerType.Component
            && string.Equals(callerContext.ComponentCode, "OBROVIK_APP_DIGITAL_WALLET", StringComparison.OrdinalIgnoreCase);
        var isRootCaller = callerContext != null
            && callerContext.Type == CallerType.User
            && Guid.TryParse(callerContext.ComponentCode, out var callerPageId)
            && _componentContext.Environment.IsRoot(callerPageId);
        if (!isDigitalWalletCaller && !isRootCaller)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                "Only Digital Wallet or root can charge a saved card.");
        }

        var request = obj.DeserializeSingleValue<ChargeSavedPaymentMethodModel>();
        // Guid.Empty counts as a missing OrganizationId, so it is rejected like a blank PriceId.
        if (request == null
            || request.OrganizationId == Guid.Empty
            || string.IsNullOrWhiteSpace(request.PriceId))
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                "OrganizationId and PriceId are required.");
        }

        return await CallPlugin(request.Plugin, async (plugin) => await plugin.ChargeSavedPaymentMethod(request));
    }

    public async Task<APIResult> CreateBillingPortalSession(object obj)
    {
        // Same caller check as ChargeSavedPaymentMethod, followed by a required OrganizationId and
        // a non-blank ReturnUrl.
        var callerContext = ActionCallerContextAccessor.CurrentContext;
        var isDigitalWalletCaller = callerContext != null
            && callerContext.Type == CallerType.Component
            && string.Equals(callerContext.ComponentCode, "OBROVIK_APP_DIGITAL_WALLET", StringComparison.OrdinalIgnoreCase);
        var isRootCaller = callerContext != null
            && callerContext.Type == CallerType.User
            && Guid.TryParse(callerContext.ComponentCode, out var callerPageId)
            && _componentContext.Environment.IsRoot(callerPageId);
        if (!isDigitalWalletCaller && !isRootCaller)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                "Only Digital Wallet or root can open the billing portal.");
        }

        var request = obj.DeserializeSingleValue<CreateBillingPortalSessionModel>();
        if (request == null || request.OrganizationId == Guid.Empty || string.IsNullOrWhiteSpace(request.ReturnUrl))
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("OrganizationId and ReturnUrl are required.");
        }

        return await CallPlugin(request.Plugin, async (plugin) => await plugin.CreateBillingPortalSession(request));
    }

    public async Task<APIResult> GetProducts(object obj)
    {
        var request = obj.DeserializeSingleValue<GetProductsRequestModel>();
        // Plugin is converted with ToString, so a non-string value selects by its text. A null
        // request is still dispatched and reaches the plugin as null.
        return await CallPlugin(request?.Plugin?.ToString(), async (plugin) =>
        {
            return await plugin.GetProducts(request);
        });
    }

    public async Task<APIResult> GetPrices(object obj)
    {
        var request = obj.DeserializeSingleValue<GetPricesRequestModel>();
        return await CallPlugin(request?.Plugin?.ToString(), async (plugin) =>
        {
            return await plugin.GetPrices();
        });
    }

    public async Task<APIResult> GetProduct(object obj)
    {
        var request = obj.DeserializeSingleValue<GetProductRequestModel>();
        var productId = request?.ProductId ?? "";
        return await CallPlugin(request?.Plugin?.ToString(), async (plugin) =>
        {
            return await plugin.GetProduct(productId);
        });
    }

    /// <summary>
    /// Exceptions thrown inside the plugin are handled by CallPlugin, which prefixes its message.
    /// Failures in deserialization or normalization land in this catch and return the unprefixed
    /// message.
    /// </summary>
    public async Task<APIResult> CreateProduct(object obj)
    {
        try
        {
            var request = obj.DeserializeSingleValue<CreateProductRequestModel>();
            NormalizeCreateProductRequest(request, obj);
            if (request == null)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Invalid create product request.");
            }

            return await CallPlugin(request.Plugin, async (plugin) =>
            {
                return await plugin.CreateProduct(request);
            });
        }
        catch (Exception ex)
        {
            var inner = ex.InnerException ?? ex;
            _logger.LogError(ex, "CreateProduct failed");
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(inner.Message);
        }
    }

    public async Task<APIResult> UpdateProduct(object obj)
    {
        try
        {
            var request = obj.DeserializeSingleValue<UpdateProductRequestModel>();
            // A non-blank ProductId is required before dispatch. The catch handles deserialization
            // failures the same way CreateProduct does.
            if (request == null || string.IsNullOrWhiteSpace(request.ProductId))
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Invalid update product request.");
            }

            return await CallPlugin(request.Plugin, async (plugin) =>
            {
                return await plugin.UpdateProduct(request);
            });
        }
        catch (Exception ex)
        {
            var inner = ex.InnerException ?? ex;
            _logger.LogError(ex, "UpdateProduct failed");
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(inner.Message);
        }
    }

    public async Task<APIResult> DeleteProduct(object obj)
    {
        try
        {
            var request = obj.DeserializeSingleValue<DeleteProductRequestModel>();
            if (request == null || string.IsNullOrWhiteSpace(request.ProductId))
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Invalid delete product request.");
            }

            return await CallPlugin(request.Plugin, async (plugin) =>
            {
                return await plugin.DeleteProduct(request);
            });
        }
        catch (Exception ex)
        {
            var inner = ex.InnerException ?? ex;
            _logger.LogError(ex, "DeleteProduct failed");
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(inner.Message);
        }
    }

    /// <summary>
    /// Stores the default-plugin setting for this provider, using the first registered provider
    /// plugin's code when the incoming value is blank. Example: an empty configs map with plugins
    /// [A, B] stores A's code, while with no plugins it returns not-found and stores nothing.
    /// SetConfig is waited on synchronously because this override returns a plain APIResult.
    /// </summary>
    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        configs ??= [];
        var pluginConfigKey = OBROVIKConfiguration.Get().Provider().PaymentGateway().DefaultPlugin;
        var setting = configs.GetValueOrDefault(pluginConfigKey)?.ToString();

        if (string.IsNullOrWhiteSpace(setting) && !_componentContext.GetProviderPlugins().Any())
        {
            return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
        }
        _componentContext.Config.SetConfig(GetCode(), pluginConfigKey, string.IsNullOrWhiteSpace(setting) ? _componentContext.GetProviderPlugins().First().GetCode() : setting).ConfigureAwait(false).GetAwaiter().GetResult();

        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    public override string GetCode()
    {
        // This is the component key under which SaveConfiguration stores the default-plugin
        // setting.
        return "OBROVIK_PROVIDER_PAYMENT_GATEWAY";
    }

    public override void Load()
    {
        // Reports loaded whenever at least one provider plugin is registered, and not-loaded
        // otherwise. The plugins themselves are not otherwise checked.
        var allPluginsLoaded = true;
        if (!_componentContext.GetProviderPlugins().Any())
        {
            allPluginsLoaded = false;
        }

        Status = allPluginsLoaded
            ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult()
            : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// Returns the installed result for every phase without acting on the passed context or user
    /// data.
    /// </summary>
    public override async Task<APIResult> Install(
        OBROVIKInstallationPhase phase,
        IComponentContext componentContext,
        Dictionary<string, object>? user = null)
    {
        try
        {
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the uninstalled result for every phase without acting on the passed context.
    /// </summary>
    public override async Task<APIResult> UnInstall(
        OBROVIKUnInstallationPhase phase,
        IComponentContext componentContext)
    {
        try
        {
            return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
        }
    }
}
