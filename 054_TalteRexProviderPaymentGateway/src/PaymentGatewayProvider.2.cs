/*
 * Accepts loosely typed payment and product-catalog requests, deserializes each into a request
 * model, and forwards it to a payment gateway plugin chosen by CallPlugin, which turns exceptions
 * into error results. Plugin choice goes from the requested plugin code, to the context's default
 * plugin, to the first payment plugin found, and yields PLUGIN_NOT_FOUND when no payment plugin is
 * registered. CreatePayment and CreateProduct also repair their models from the raw input
 * dictionary, filling blank names, amounts, descriptions and metadata and dropping line items that
 * are neither catalog nor dynamic. Load and SaveConfiguration read the same plugin list to set the
 * component status and persist a default plugin code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Payment.Gateway;
using TalteRex.Provider.Payment.Gateway.extensions;
using System.Text.Json;
using System.Collections;
using System.Globalization;

namespace TalteRex.Provider.Payment.Gateway
{
    /// <summary>
    /// Holds no per-request state: the component context and logger set in the constructor are its
    /// only fields, so each call reads the plugin list from the context again.
    /// </summary>
    public class PaymentGatewayProvider : TalteRexProviderBase, IPaymentGatewayProvider
    {

        private readonly IComponentContext _componentContext;
        private readonly ILogger<PaymentGatewayProvider> _logger;

        public override bool IsRequired => true;

        public override string GetCode()
        {
            // Also passed as the first argument of SetConfig in SaveConfiguration, so the
            // default-plugin setting is stored under this code.
            return "OBROVIK_PROVIDER_PAYMENT_GATEWAY";
        }

        /// <summary>
        /// Status becomes COMPONENT_LOADED when the context reports at least one provider plugin of
        /// any kind and COMPONENT_NOT_LOADED when the list is empty; it does not check whether any
        /// plugin implements IPaymentGatewayProviderPlugin.
        /// </summary>
        public override void Load()
        {
            bool isLoaded = true;
            var plugins = _componentContext.GetProviderPlugins();
            if (!plugins.Any())
            {
                isLoaded = false;
            }

            this.Status = isLoaded
                ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult()
                : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
        }

        /// <summary>
        /// Only the DefaultPlugin entry of configs is read and other keys are ignored; a null
        /// dictionary counts as empty. A missing, null or whitespace value is replaced by the code
        /// of the first provider plugin, e.g. no key with plugins [A, B] stores A's code; with no
        /// plugins, First throws InvalidOperationException. The call blocks until SetConfig
        /// completes before reporting success.
        /// </summary>
        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            configs ??= new Dictionary<string, object>();
            string key = OBROVIKConfiguration.Get().Provider().PaymentGateway().DefaultPlugin;
            // raw is the ToString text of the value, so a non-string value such as a number is
            // stored as its text.
            string? raw = configs.GetValueOrDefault(key)?.ToString();

            // Persist and update DefaultPlugin and it's config value.
            _componentContext.Config.SetConfig(GetCode(), key, string.IsNullOrWhiteSpace(raw) ? _componentContext.GetProviderPlugins().First().GetCode() : raw).ConfigureAwait(false).GetAwaiter().GetResult();
            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        /// <summary>
        /// Install and UnInstall ignore the phase, context and user arguments and only report
        /// success; the catch would turn an exception into a GENERIC error prefixed with "Plugin
        /// call failed".
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase,
                IComponentContext componentContext,
                Dictionary<string, object?>? user = null)
        {
            try
            {
                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
            }
        }

        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Both dependencies are mandatory; a null argument throws InvalidOperationException rather
        /// than ArgumentNullException.
        /// </summary>
        public PaymentGatewayProvider(IComponentContext componentContext, ILogger<PaymentGatewayProvider> logger)
        {
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in PaymentGatewayProvider.");
            _logger = logger ?? throw new InvalidOperationException("Logger must be provided via factory in PaymentGatewayProvider.");
        }

        /// <summary>
        /// Dispatcher used by every payment and product operation below. Selection order: a payment
        /// plugin whose GetCode equals pluginCode with case-sensitive string equality, then the
        /// context's default plugin if it is a payment plugin, then the first payment plugin in
        /// list order. An unmatched code falls back without error, e.g. pluginCode "X" with no
        /// match and a non-payment default uses plugins[0]. Failures are logged with the full
        /// exception, while the result message uses the inner exception's message when there is
        /// one.
        /// </summary>
        public async Task<APIResult> CallPlugin(string? pluginCode, Func<IPaymentGatewayProviderPlugin, Task<APIResult>> func)
        {
            try
            {
                // OfType keeps only payment gateway plugins; ToList materializes the result so Any
                // and First work on one list.
                var plugins = _componentContext.GetProviderPlugins().OfType<IPaymentGatewayProviderPlugin>().ToList();
                if (!plugins.Any())
                {
                    return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
                }
                IPaymentGatewayProviderPlugin? plugin = null;
                if (!string.IsNullOrEmpty(pluginCode))
                {
                    // Plugins that do not implement ITalteRexPlugin give a null code here and
                    // never match.
                    plugin = plugins.FirstOrDefault(p => (p as ITalteRexPlugin)?.GetCode() == pluginCode);
                }
                if (plugin == null)
                {
                    plugin = _componentContext.GetProviderDefaultPlugin() as IPaymentGatewayProviderPlugin;
                }
                // Reached only when neither a code match nor a usable default exists; plugins is
                // non-empty at this point, so First does not throw.
                plugin ??= plugins.First();
                if (plugin == null)
                {
                    return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
                }
                // func runs inside the try, so exceptions thrown by the plugin operation itself
                // are caught below as well.
                return await func(plugin);
            }
            catch (Exception ex)
            {
                var root = ex.InnerException ?? ex;
                _logger.LogError(ex, "Payment gateway plugin call failed");
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {root.Message}");
            }
        }


        /// <summary>
        /// Line items are normalized against the raw input before dispatch. If deserialization
        /// yields null, normalization is skipped, the null model is still passed to the plugin, and
        /// the plugin is chosen by fallback because no code is known.
        /// </summary>
        public async Task<APIResult> CreatePayment(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<CreatePaymentRequestModel>(obj);

            if (requestData is not null)
            {
                requestData.LineItems = NormalizeCreatePaymentLineItems(requestData.LineItems, obj);
            }

            return await CallPlugin(requestData?.Plugin, async (plugin) =>
            {
                return await plugin.CreatePayment(requestData);
            });
        }

        /// <summary>
        /// Two paths: when the typed model already has line items, each one is mapped using the raw
        /// entry at the same index as a fallback source; otherwise the raw LineItems list is
        /// deserialized separately and mapped the same way. Items that end up neither catalog nor
        /// dynamic are removed, so the result can be an empty list. The original lineItems, null or
        /// empty, comes back only when there are no raw items or they deserialize to nothing.
        /// </summary>
        private static List<PaymentLineItemModel>? NormalizeCreatePaymentLineItems(List<PaymentLineItemModel>? lineItems, object obj)
        {
            var rawLineItems = GetRawLineItems(obj);

            if (lineItems != null && lineItems.Count > 0)
            {
                // Pairing is by position, so the typed and raw lists must keep the same order; a
                // raw list shorter than lineItems gives the extra items no raw fallback.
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

            var deserialized = ActionHelper.DeserializeListValue<PaymentLineItemModel>(rawLineItems);
            if (deserialized == null || deserialized.Count == 0)
            {
                return lineItems;
            }

            return deserialized
                .Select((item, index) => MapNormalizedLineItem(item, rawLineItems, index))
                .Where(item => item != null)
                .Select(item => item!)
                .ToList();
        }

        /// <summary>
        /// A catalog item references a price through a non-blank PriceId; its name and amount are
        /// not checked.
        /// </summary>
        private static bool IsCatalogLineItem(PaymentLineItemModel item)
        {
            return !string.IsNullOrWhiteSpace(item.PriceId);
        }

        /// <summary>
        /// A dynamic item has no PriceId but needs a non-blank Name and a positive Amount, e.g.
        /// Name "Tip" with Amount 0 fails and with 2.50 passes.
        /// </summary>
        private static bool IsDynamicLineItem(PaymentLineItemModel item)
        {
            return !IsCatalogLineItem(item)
                && !string.IsNullOrWhiteSpace(item.Name)
                && item.Amount is decimal amount
                && amount > 0;
        }

        /// <summary>
        /// Builds a new model instead of changing item. Each field prefers the typed value and
        /// falls back to the raw entry only when the typed one is blank or not positive. PriceId
        /// and Name are trimmed, a typed Description is kept untrimmed, blank images are dropped
        /// and the others trimmed, a Quantity below 1 becomes 1, and raw metadata takes priority
        /// over typed metadata on equal keys.
        /// </summary>
        private static PaymentLineItemModel? MapNormalizedLineItem(PaymentLineItemModel? item, List<object>? rawLineItems, int index)
        {
            if (item is null)
            {
                return null;
            }

            var images = item.Images?
                .Where(image => !string.IsNullOrWhiteSpace(image))
                .Select(image => image.Trim())
                .ToList();

            // An out-of-range index yields no raw entry, which makes every raw fallback below
            // return null.
            var rawItem = rawLineItems is not null && index >= 0 && index < rawLineItems.Count
                ? rawLineItems[index]
                : null;

            var name = string.IsNullOrWhiteSpace(item.Name) ? null : item.Name.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                name = ExtractStringFromRawLineItem(rawItem, "Name");
            }

            var amount = item.Amount;
            // An amount of zero or less counts as missing, e.g. typed 0 with raw "12.5" becomes
            // 12.5; if the raw value is missing too, Amount stays null and the item survives only
            // as a catalog item.
            if (amount is null or <= 0)
            {
                amount = ExtractDecimalFromRaw(rawItem, "Amount");
            }

            var normalized = new PaymentLineItemModel
            {
                PriceId = string.IsNullOrWhiteSpace(item.PriceId) ? null : item.PriceId.Trim(),
                ProductId = item.ProductId,
                Name = name,
                Description = string.IsNullOrWhiteSpace(item.Description) ? ExtractStringFromRawLineItem(rawItem, "Description") : item.Description,
                Amount = amount,
                Images = images is not null && images.Count > 0 ? images : null,
                Quantity = item.Quantity > 0 ? item.Quantity : 1,
                Metadata = ResolveLineItemMetadata(item.Metadata, rawLineItems, index),
            };

            // Returning null is how invalid items get removed by the Where calls in
            // NormalizeCreatePaymentLineItems.
            return IsCatalogLineItem(normalized) || IsDynamicLineItem(normalized) ? normalized : null;
        }

        /// <summary>
        /// Raw fallbacks exist only when the original input is a Dictionary&lt;string, object?&gt;
        /// with a non-null LineItems entry; the key lookup uses that dictionary's own comparer.
        /// </summary>
        private static List<object>? GetRawLineItems(object obj)
        {
            if (obj is not Dictionary<string, object?> dictionary || !dictionary.TryGetValue("LineItems", out object? rawValue) || rawValue is null)
            {
                return null;
            }

            return CoerceToMutableList(rawValue);
        }

        /// <summary>
        /// Typed metadata is copied first, so the caller's dictionary is never returned; raw
        /// metadata for the same index is then merged in with priority.
        /// </summary>
        private static Dictionary<string, string>? ResolveLineItemMetadata(Dictionary<string, string>? metadata, List<object>? rawLineItems, int index)
        {
            var normalizedMetadata = NormalizeLineItemMetadata(metadata);

            if (rawLineItems is null || index < 0 || index >= rawLineItems.Count)
            {
                return normalizedMetadata;
            }

            var rawMetadata = ExtractMetadataFromRawLineItem(rawLineItems[index]);
            return MergeLineItemMetadata(rawMetadata, normalizedMetadata);
        }

        /// <summary>
        /// Checks the generic dictionary type first and then any non-generic IDictionary, so raw
        /// entries of either kind are read; other types give no metadata.
        /// </summary>
        private static Dictionary<string, string>? ExtractMetadataFromRawLineItem(object? rawLineItem)
        {
            if (rawLineItem is Dictionary<string, object?> rawDictionary && rawDictionary.TryGetValue("Metadata", out object? rawMetadataValue))
            {
                return NormalizeLineItemMetadata(rawMetadataValue);
            }

            if (rawLineItem is IDictionary rawIDictionary && rawIDictionary.Contains("Metadata"))
            {
                return NormalizeLineItemMetadata(rawIDictionary["Metadata"]);
            }

            return null;
        }

        /// <summary>
        /// Returns either a new non-empty string dictionary or null. String maps are copied as they
        /// are, blank values included, while object maps and JSON objects drop entries whose text
        /// is null or whitespace, e.g. {a: 1, b: ""} becomes {a: "1"}. Nested JSON values are
        /// stored as their JSON text. Other JSON kinds, such as an array, and unrecognized types
        /// give null.
        /// </summary>
        private static Dictionary<string, string>? NormalizeLineItemMetadata(object? rawMetadata)
        {
            if (rawMetadata is null)
            {
                return null;
            }

            if (rawMetadata is Dictionary<string, string> stringDictionary)
            {
                return stringDictionary.Count > 0
                    ? new Dictionary<string, string>(stringDictionary)
                    : null;
            }

            if (rawMetadata is IDictionary<string, string> stringIDict)
            {
                return stringIDict.Count > 0
                    ? stringIDict.ToDictionary(pair => pair.Key, pair => pair.Value)
                    : null;
            }

            if (rawMetadata is IDictionary<string, object?> objectIDict)
            {
                var converted = objectIDict
                    .Where(pair => pair.Value is not null && !string.IsNullOrWhiteSpace(pair.Value!.ToString()))
                    .ToDictionary(pair => pair.Key, pair => pair.Value!.ToString()!);
                return converted.Count > 0 ? converted : null;
            }

            if (rawMetadata is JsonElement jsonElement)
            {
                if (jsonElement.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                var converted = jsonElement
                    .EnumerateObject()
                    .Where(property => !string.IsNullOrWhiteSpace(property.Value.ToString()))
                    .ToDictionary(property => property.Name, property => property.Value.ToString());
                return converted.Count > 0 ? converted : null;
            }

            return null;
        }

        /// <summary>
        /// Primary entries win: a secondary key is added only where primary lacks it, e.g. primary
        /// {a: "1"} with secondary {a: "2", b: "3"} gives {a: "1", b: "3"}. Keys compare ordinally
        /// whatever the inputs' comparers, and the result is null when both sides are empty.
        /// </summary>
        private static Dictionary<string, string>? MergeLineItemMetadata(Dictionary<string, string>? primary, Dictionary<string, string>? secondary)
        {
            if ((primary == null || primary.Count == 0) && (secondary == null || secondary.Count == 0))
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
        /// A List&lt;object&gt; comes back as the same instance, other IList types such as arrays
        /// are copied, and any other value, a single dictionary for instance, is wrapped in a
        /// one-element list so it pairs with index 0.
        /// </summary>
        private static List<object>? CoerceToMutableList(object rawLineItems)
        {
            if (rawLineItems is List<object> objectList)
            {
                return objectList;
            }

            if (rawLineItems is IList genericList)
            {
                return genericList.Cast<object>().ToList();
            }

            return [rawLineItems];
        }

        /// <summary>
        /// Returns the trimmed ToString text of the keyed value, or null when the entry is absent,
        /// null or blank; the key is matched as given by the dictionary's own comparer.
        /// </summary>
        private static string? ExtractStringFromRawLineItem(object? rawLineItem, string key)
        {
            if (rawLineItem is null || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            if (rawLineItem is Dictionary<string, object?> dictionary && dictionary.TryGetValue(key, out object? value))
            {
                return string.IsNullOrWhiteSpace(value?.ToString()) ? null : value!.ToString()!.Trim();
            }

            if (rawLineItem is IDictionary idictionary && idictionary.Contains(key))
            {
                value = idictionary[key];
                return string.IsNullOrWhiteSpace(value?.ToString()) ? null : value!.ToString()!.Trim();
            }

            return null;
        }

        /// <summary>
        /// Parses with the invariant culture and NumberStyles.Number, so "1,234.50" gives 1234.50
        /// while "1.234,50" fails and returns null. JSON numbers are read directly, JSON strings
        /// are parsed, and other JSON kinds such as true give null. Non-JSON values are converted
        /// with ToString and parsed the same way.
        /// </summary>
        private static decimal? ExtractDecimalFromRaw(object? raw, string key)
        {
            if (raw == null || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            object? valueObj = null;
            if (raw is Dictionary<string, object?> dictionary && dictionary.TryGetValue(key, out var dictValue))
            {
                valueObj = dictValue;
            }
            else if (raw is IDictionary idictionary && idictionary.Contains(key))
            {
                valueObj = idictionary[key];
            }

            if (valueObj is null)
            {
                return null;
            }

            if (valueObj is JsonElement jsonElement)
            {
                if (jsonElement.ValueKind == JsonValueKind.Number && jsonElement.TryGetDecimal(out decimal number))
                {
                    return number;
                }
                if (jsonElement.ValueKind == JsonValueKind.String && decimal.TryParse(jsonElement.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsed))
                {
                    return parsed;
                }
                return null;
            }

            return decimal.TryParse(valueObj.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal result)
                ? result
                : null;
        }

        /// <summary>
        /// Fills the request in place from the raw dictionary: Name when blank, with a null raw
        /// name becoming an empty string and other names copied untrimmed, and Amount when missing
        /// or not positive, parsed by the same rules as ExtractDecimalFromRaw. An unparsable amount
        /// leaves Amount unchanged. Does nothing unless obj is a Dictionary&lt;string, object?&gt;.
        /// </summary>
        private static void NormalizeCreateProductRequest(CreateProductRequestModel? request, object obj)
        {
            if (request is null || obj is not Dictionary<string, object?> dictionary)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(request.Name) && dictionary.TryGetValue("Name", out object? nameValue))
            {
                request.Name = nameValue?.ToString() ?? "";
            }

            if ((request.Amount is null or <= 0) && dictionary.TryGetValue("Amount", out object? amountValue) && amountValue is not null)
            {
                if (amountValue is JsonElement jsonElement)
                {
                    if (jsonElement.ValueKind == JsonValueKind.Number && jsonElement.TryGetDecimal(out decimal number))
                    {
                        request.Amount = number;
                    }
                    else if (jsonElement.ValueKind == JsonValueKind.String && decimal.TryParse(jsonElement.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsed))
                    {
                        request.Amount = parsed;
                    }
                }
                else if (decimal.TryParse(amountValue.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsedAmount))
                {
                    request.Amount = parsedAmount;
                }
            }
        }

        /// <summary>
        /// A non-blank TransactionId is copied into the options under "transactionId", creating the
        /// options when absent and replacing any existing entry with that key. A missing SessionId
        /// is sent as an empty string.
        /// </summary>
        public async Task<APIResult> VerifyPayment(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<VerifyPaymentRequestModel>(obj);
            var options = requestData?.Options;
            if (!string.IsNullOrWhiteSpace(requestData?.TransactionId))
            {
                options ??= [];
                options["transactionId"] = requestData.TransactionId;
            }
            return await CallPlugin(requestData?.Plugin, async (plugin) =>
            {
                return await plugin.VerifyPayment(requestData?.SessionId ?? "", options);
            });
        }
        /// <summary>
        /// A missing PaymentId is forwarded as an empty string; this method does not check it, and
        /// the same holds for GetPayment and CancelPayment.
        /// </summary>
        public async Task<APIResult> RefundPayment(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<RefundPaymentRequestModel>(obj);
            return await CallPlugin(requestData?.Plugin, async (plugin) =>
            {
                return await plugin.RefundPayment(requestData?.PaymentId ?? "", requestData?.Options);
            });
        }
        public async Task<APIResult> GetPayment(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetPaymentRequestModel>(obj);
            return await CallPlugin(requestData?.Plugin, async (plugin) =>
            {
                return await plugin.GetPayment(requestData?.PaymentId ?? "", requestData?.Options);
            });
        }
        public async Task<APIResult> CancelPayment(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<CancelPaymentRequestModel>(obj);
            return await CallPlugin(requestData?.Plugin, async (plugin) =>
            {
                return await plugin.CancelPayment(requestData?.PaymentId ?? "", requestData?.Options);
            });
        }
        /// <summary>
        /// Only the session id is forwarded; the second plugin argument is always null, so no
        /// options reach the plugin from here.
        /// </summary>
        public async Task<APIResult> AbandonCheckout(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<AbandonCheckoutRequestModel>(obj);
            return await CallPlugin(requestData?.Plugin, async (plugin) =>
            {
                return await plugin.AbandonCheckout(requestData?.SessionId ?? "", null);
            });
        }
        /// <summary>
        /// Unlike the payment calls above, a null request is rejected before any plugin lookup;
        /// UserId and StoreId are passed through unchecked.
        /// </summary>
        public async Task<APIResult> GetHistory(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetHistoryRequestModel>(obj);
            if (requestData is null)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Invalid request.");
            }
            return await CallPlugin(requestData.Plugin, async plugin =>
                await plugin.GetHistory(requestData.UserId, requestData.StoreId));
        }

        // Product catalog management

        public async Task<APIResult> GetProducts(object obj)
        {
            // Plugin is converted with ToString to get the code text, and a null Plugin leads to
            // fallback selection. The whole request, possibly null, is handed to the plugin.
            var request = ActionHelper.DeserializeSingleValue<GetProductsRequestModel>(obj);
            return await CallPlugin(request?.Plugin?.ToString(), async plugin =>
            {
                return await plugin.GetProducts(request);
            });
        }

        public async Task<APIResult> GetPrices(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<GetPricesRequestModel>(obj);
            // Only Plugin is read from this request; nothing else from it reaches GetPrices.
            return await CallPlugin(request?.Plugin?.ToString(), async plugin =>
            {
                return await plugin.GetPrices();
            });
        }

        public async Task<APIResult> GetProduct(object obj)
        {
            var request = ActionHelper.DeserializeSingleValue<GetProductRequestModel>(obj);
            // A missing ProductId becomes an empty string before dispatch.
            string productId = request?.ProductId ?? "";
            return await CallPlugin(request?.Plugin?.ToString(), async plugin =>
            {
                return await plugin.GetProduct(productId);
            });
        }

        /// <summary>
        /// Normalization runs before the null check because NormalizeCreateProductRequest itself
        /// ignores a null request. The outer try also logs failures outside CallPlugin, such as in
        /// deserialization; its error message carries no prefix, unlike CallPlugin's.
        /// </summary>
        public async Task<APIResult> CreateProduct(object obj)
        {
            try
            {
                var request = ActionHelper.DeserializeSingleValue<CreateProductRequestModel>(obj);
                NormalizeCreateProductRequest(request, obj);
                if (request is null)
                {
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Invalid create product request.");
                }
                return await CallPlugin(request.Plugin, async plugin =>
                {
                    return await plugin.CreateProduct(request);
                });
            }
            catch (Exception ex)
            {
                var root = ex.InnerException ?? ex;
                _logger.LogError(ex, "CreateProduct failed");
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(root.Message);
            }
        }

        /// <summary>
        /// Requires a non-blank ProductId before any plugin is chosen; exceptions are logged and
        /// returned as GENERIC with the root message.
        /// </summary>
        public async Task<APIResult> UpdateProduct(object obj)
        {
            try
            {
                var request = ActionHelper.DeserializeSingleValue<UpdateProductRequestModel>(obj);
                if (request is null || string.IsNullOrWhiteSpace(request.ProductId))
                {
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Invalid update product request.");
                }
                return await CallPlugin(request.Plugin, async plugin =>
                {
                    return await plugin.UpdateProduct(request);
                });
            }
            catch (Exception ex)
            {
                var root = ex.InnerException ?? ex;
                _logger.LogError(ex, "UpdateProduct failed");
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(root.Message);
            }
        }

        /// <summary>
        /// Same checks as UpdateProduct: a null request or a blank ProductId is rejected before
        /// dispatch, and exceptions become GENERIC results carrying the root message.
        /// </summary>
        public async Task<APIResult> DeleteProduct(object obj)
        {
            try
            {
                var request = ActionHelper.DeserializeSingleValue<DeleteProductRequestModel>(obj);
                if (request is null || string.IsNullOrWhiteSpace(request.ProductId))
                {
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Invalid delete product request.");
                }
                return await CallPlugin(request.Plugin, async plugin =>
                {
                    return await plugin.DeleteProduct(request);
                });
            }
            catch (Exception ex)
            {
                var root = ex.InnerException ?? ex;
                _logger.LogError(ex, "DeleteProduct failed");
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(root.Message);
            }
        }
    }
}
