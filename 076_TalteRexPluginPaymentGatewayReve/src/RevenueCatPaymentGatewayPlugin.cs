/*
 * Connects the host's payment-gateway plugin contract to RevenueCat's REST API and keeps a local
 * record of subscription events. Settings are saved to the host config store and read back on each
 * call. Every outbound call goes through SendRevenueCatRequestAsync, which sends an authenticated
 * request on one process-wide HttpClient and returns the status, the raw text and the parsed JSON.
 * Webhooks are checked against a configured header value, skipped when their event id is already
 * stored, and written to a transactions collection that GetHistory later reads. A customers
 * collection maps host users to RevenueCat app user ids in both directions, and Install and
 * UnInstall create and remove both collections phase by phase.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Payment.Gateway;
using TalteRex.Plugin.Payment.Gateway.RevenueCat.Extensions;
using TalteRex.Plugin.Payment.Gateway.RevenueCat.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalteRex.Plugin.Payment.Gateway.RevenueCat
{
    /// <summary>
    /// Carries no mutable state of its own beyond the injected services and the shared static
    /// HttpClient. Every method re-reads configuration and re-resolves the user, so instances can
    /// be created per call without losing anything.
    /// </summary>
    public class RevenueCatPaymentGatewayPlugin : TalteRexPluginBase, IPaymentGatewayProviderPlugin
    {
        // ---- API base URLs ----
        private const string RevenueCatApiV1 = "https://api.revenuecat.com/v1";
        /// <summary>
        /// Subscriber and entitlement calls use the v1 base, which takes no project id; product,
        /// offering and entitlement listings use the v2 base and are scoped by the configured
        /// project id.
        /// </summary>
        private const string RevenueCatApiV2 = "https://api.revenuecat.com/v2";

        /// <summary>
        /// Shared, reusable <see cref="HttpClient"/>. Container-bound persistence gives us a new
        /// plugin instance per call, so a per-instance client would create a fresh <see cref="HttpMessageHandler"/>
        /// for every request and exhaust sockets when sustained load arrives. A static instance pools
        /// connections across the process and is the recommended pattern.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();

        // Set on a machine without RevenueCat (a stand-in answering its paths), this base URL replaces
        // RevenueCat's host; unset, RevenueCat's own URLs are used.
        private const string RevenueCatBaseUrlKey = "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_BASE_URL";

        /// <summary>
        /// Rewrites a full RevenueCat URL onto the override base when one is set. For example,
        /// override "B/" with ".../v2/projects/p1/products" becomes "B/v2/projects/p1/products".
        /// Only the host part changes, so callers always build URLs from the real base constants.
        /// </summary>
        private string RevenueCatUrl(string url)
        {
            // The variable is read on every request rather than cached, and a missing value counts
            // the same as an empty one.
            string baseUrl = _componentContext.Environment.GetEnv(RevenueCatBaseUrlKey) ?? "";
            // TrimEnd strips trailing slashes so the path, which always starts with "/", does not
            // produce a double slash. PathAndQuery keeps the path and query string and drops the
            // scheme and host.
            return string.IsNullOrWhiteSpace(baseUrl) ? url : baseUrl.TrimEnd('/') + new Uri(url).PathAndQuery;
        }
        /// <summary>
        /// May be null; GetUserId reads it through null-conditional access and falls back to an
        /// empty principal.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILogger<RevenueCatPaymentGatewayPlugin> _logger;
        /// <summary>
        /// Gives access to config and secrets, installation files, environment variables and host
        /// actions; every database and authentication call runs through its Actions.
        /// </summary>
        private readonly IComponentContext _componentContext;

        public RevenueCatPaymentGatewayPlugin(
            IComponentContext componentContext,
            IHttpContextAccessor contextAccessor,
            ILogger<RevenueCatPaymentGatewayPlugin> logger
        )
        {
            // Only the component context is checked for null, because nearly every method depends
            // on it; the accessor and logger are stored as given.
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in RevenueCat Payment Gateway Plugin.");
            _httpContextAccessor = contextAccessor;
            _logger = logger;
        }
        /// <summary>
        /// This code is the owner key for every SetConfig, SetSecret, GetConfig and GetSecret call,
        /// and for the collection information removed on uninstall.
        /// </summary>
        public override string GetCode() => "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT";

        public override string GetProvider() => "OBROVIK_PROVIDER_PAYMENT_GATEWAY";

        public override void Load()
        {
            // Loading performs no I/O; it only marks the component as loaded.
            Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        /// <summary>
        /// Writes all five settings on every call. A key missing from the input is stored as an
        /// empty string, which overwrites any earlier value. Later calls then report it as missing,
        /// because the getters test with IsNullOrWhiteSpace.
        /// </summary>
        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            // A null dictionary is treated as empty, so every setting is reset to "".
            configs ??= new Dictionary<string, object>();

            var configurations = OBROVIKConfiguration.Get().RevenueCatPaymentGateway();

            // The SDK keys are read from the input under the literal names "AppleSdkKey" and
            // "GoogleSdkKey", while the other three are read under the configured key names.
            // Callers must send each setting under the matching name. Each write blocks until the
            // async store call finishes.
            _componentContext.Config.SetConfig(GetCode(), configurations.AppleSdkKey, configs.GetValueOrDefault("AppleSdkKey")?.ToString() ?? "").GetAwaiter().GetResult();
            _componentContext.Config.SetConfig(GetCode(), configurations.GoogleSdkKey, configs.GetValueOrDefault("GoogleSdkKey")?.ToString() ?? "").GetAwaiter().GetResult();
            // The secret key and webhook header go through SetSecret and are read back with
            // GetSecret. The project id goes through SetConfig and is read with GetConfig.
            // Changing one side of a pair without the other would make the getters return "".
            _componentContext.Config.SetSecret(GetCode(), configurations.SecretApiKey, configs.GetValueOrDefault(configurations.SecretApiKey)?.ToString() ?? "").GetAwaiter().GetResult();
            _componentContext.Config.SetSecret(GetCode(), configurations.WebhookAuthHeader, configs.GetValueOrDefault(configurations.WebhookAuthHeader)?.ToString() ?? "").GetAwaiter().GetResult();
            _componentContext.Config.SetConfig(GetCode(), configurations.ProjectId, configs.GetValueOrDefault(configurations.ProjectId)?.ToString() ?? "").GetAwaiter().GetResult();

            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        // ---- Lifecycle: schema install/uninstall ----
        public override async Task<APIResult> Install(
            OBROVIKInstallationPhase phase,
            IComponentContext componentContext,
            Dictionary<string, object> user
        )
        {
            // Each phase returns its own success code. Any exception, including a failed file
            // read, becomes a GENERIC error carrying the exception message.
            try
            {
                // Definition file names, read from the installation storage. The same two files
                // serve both the Schema and Data phases.
                var collections = new List<string>
                {
                    "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_CUSTOMERS.json",
                    "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_TRANSACTIONS.json",
                };

                switch (phase)
                {
                    case OBROVIKInstallationPhase.PreInstall:
                        return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();

                    case OBROVIKInstallationPhase.Schema:
                        // Collections are created in list order. The first failed action result is
                        // returned immediately, so later collections are not attempted and earlier
                        // ones remain created.
                        foreach (var collection in collections)
                        {
                            var request = new TalteRexComponentActionRequest
                            {
                                Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                                Data = new CreateCollectionUsingDefinitionFileObjectModel
                                {
                                    CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(collection),
                                },
                            };
                            // Actions run through the componentContext argument, while the
                            // definition file is read through the context held by the instance.
                            APIResult result = await componentContext.Actions.RunAction(request);
                            if (!result.Success)
                            {
                                return result;
                            }
                        }
                        return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();

                    // Registers collection information from the same definition files, stopping at
                    // the first failure just as the Schema phase does.
                    case OBROVIKInstallationPhase.Data:
                        foreach (var collection in collections)
                        {
                            var request = new TalteRexComponentActionRequest
                            {
                                Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                                Data = new InsertCollectionInformationModel
                                {
                                    CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(collection),
                                },
                            };
                            APIResult result = await componentContext.Actions.RunAction(request);
                            if (!result.Success)
                            {
                                return result;
                            }
                        }
                        return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();

                    case OBROVIKInstallationPhase.PostInstall:
                        return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
                }
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
            }

            // Reached only for a phase value not matched by the switch, which reports the
            // component as installed.
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }

        public override async Task<APIResult> UnInstall(
            OBROVIKUnInstallationPhase phase,
            IComponentContext componentContext
        )
        {
            try
            {
                // Names carry no ".json" extension and are listed in the reverse of install order,
                // so transactions are removed before customers.
                var collections = new List<string>
                {
                    "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_TRANSACTIONS",
                    "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_CUSTOMERS",
                };

                string code = GetCode();

                switch (phase)
                {
                    case OBROVIKUnInstallationPhase.PreUninstall:
                        return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();

                    // Removes the collection information registered under this plugin's code, one
                    // collection at a time, and returns the first failed result.
                    case OBROVIKUnInstallationPhase.Data:
                        foreach (var collection in collections)
                        {
                            var request = new TalteRexComponentActionRequest
                            {
                                Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                                Data = new DeleteCollectionInformationModel
                                {
                                    Code = code,
                                    CollectionName = collection,
                                },
                            };
                            APIResult result = await componentContext.Actions.RunAction(request);
                            if (!result.Success)
                            {
                                return result;
                            }
                        }
                        return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();

                    // Drops the collections themselves and returns on the first failure, which
                    // leaves any later collection in place.
                    case OBROVIKUnInstallationPhase.Schema:
                        foreach (var collection in collections)
                        {
                            var request = new TalteRexComponentActionRequest
                            {
                                Action = Actions.Get().Provider().Database().DeleteCollection,
                                Data = new DeleteCollectionModel
                                {
                                    Collection = collection,
                                },
                            };
                            APIResult result = await componentContext.Actions.RunAction(request);
                            if (!result.Success)
                            {
                                return result;
                            }
                        }
                        return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();

                    case OBROVIKUnInstallationPhase.PostUninstall:
                        return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
                }
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
            }

            // Reached only for a phase value not matched by the switch.
            return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }

        /// <summary>Resolves the configured secret API key from the host config store.</summary>
        private string GetSecretKey()
        {
            string key = OBROVIKConfiguration.Get().RevenueCatPaymentGateway().SecretApiKey;
            // A null from the store becomes "", so callers only need an IsNullOrWhiteSpace check
            // to detect a missing key.
            return _componentContext.Config.GetSecret(GetCode(), key).GetAwaiter().GetResult() ?? "";
        }

        /// <summary>Resolves the configured webhook authorization header value.</summary>
        private string GetWebhookAuthHeader()
        {
            string key = OBROVIKConfiguration.Get().RevenueCatPaymentGateway().WebhookAuthHeader;
            return _componentContext.Config.GetSecret(GetCode(), key).GetAwaiter().GetResult() ?? "";
        }

        /// <summary>Resolves the configured RevenueCat v2 project id.</summary>
        private string GetProjectId()
        {
            string key = OBROVIKConfiguration.Get().RevenueCatPaymentGateway().ProjectId;
            // Config values come back as objects and are converted with ToString; a null value
            // yields "".
            return _componentContext.Config.GetConfig(GetCode(), key).GetAwaiter().GetResult()?.ToString() ?? "";
        }

        /// <summary>
        /// Sends an authenticated request to the RevenueCat API through the shared HttpClient,
        /// returning the raw response text and parsed JSON body (when the body is JSON).
        /// </summary>
        private async Task<(bool Success, HttpStatusCode StatusCode, JToken? Body, string Raw)> SendRevenueCatRequestAsync(
            HttpMethod method,
            string url,
            string secretKey,
            object? jsonBody = null
        )
        {
            // The request is disposed after sending, and the URL passes through RevenueCatUrl so
            // the base override applies to every call.
            using var request = new HttpRequestMessage(method, RevenueCatUrl(url));
            // The secret API key is sent as a Bearer token on every request.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secretKey);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // Only a non-null body produces content. GET calls and the revoke call send no body,
            // while the grant call serialises its anonymous object to JSON here.
            if (jsonBody != null)
            {
                string json = JsonConvert.SerializeObject(jsonBody);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            using HttpResponseMessage response = await HttpClient.SendAsync(request);
            // The body is read whatever the status, so error responses still supply text for
            // RevenueCatApiError.
            string raw = await response.Content.ReadAsStringAsync();
            JToken? body = null;
            // An empty or whitespace body leaves Body null. Callers then substitute an empty array
            // or object.
            if (!string.IsNullOrWhiteSpace(raw))
            {
                try
                {
                    // Text that is not JSON, such as an HTML error page, leaves Body null while
                    // Raw keeps the text.
                    body = JToken.Parse(raw);
                }
                catch (JsonException)
                {
                    body = null;
                }
            }
            // Success means a 2xx status. Transport failures and timeouts throw from SendAsync and
            // reach the callers' catch blocks, not this tuple.
            return (response.IsSuccessStatusCode, response.StatusCode, body, raw);
        }

        /// <summary>Maps a failed RevenueCat HTTP response into an OBROVIK API error.</summary>
        private APIResult RevenueCatApiError(HttpStatusCode status, string raw)
        {
            // The raw response body is written to the warning log in full.
            _logger.LogWarning("RevenueCat API request failed ({Status}): {Raw}", status, raw);
            // The message is the numeric status followed by the raw text. For example, a 401
            // response with body {"code":7} becomes "401: {"code":7}".
            return ErrorCodes.Get().RevenueCatPaymentGateway().REVENUECAT_API_ERROR.GetAPIResult($"{(int)status}: {raw}");
        }

        /// <summary>
        /// Lists products. v2 <c>GET /projects/{id}/products</c> is cursor-paginated; we keep it
        /// simple and return the raw item list (the web layer maps it).
        /// </summary>
        public async Task<APIResult> GetProducts(GetProductsRequestModel? request = null)
        {
            // Configuration is checked before any network call: first the secret key, then the
            // project id. Each gap has its own error code.
            try
            {
                string key = GetSecretKey();
                if (string.IsNullOrWhiteSpace(key))
                {
                    return ErrorCodes.Get().RevenueCatPaymentGateway().REVENUECAT_SECRET_KEY_MISSING.GetAPIResult();
                }

                string projectId = GetProjectId();
                if (string.IsNullOrWhiteSpace(projectId))
                {
                    return ErrorCodes.Get().RevenueCatPaymentGateway().REVENUECAT_PROJECT_ID_MISSING.GetAPIResult();
                }

                var (success, status, body, raw) = await SendRevenueCatRequestAsync(
                    HttpMethod.Get,
                    $"{RevenueCatApiV2}/projects/{projectId}/products",
                    key
                );
                if (!success)
                {
                    return RevenueCatApiError(status, raw);
                }

                // A null body or an absent "items" property gives an empty array, so a successful
                // call always returns a list.
                JToken items = body?["items"] ?? new JArray();
                // Plain turns the JToken into a System.Text.Json value that the host can write
                // out.
                return SuccessCodes.Get().RevenueCatPaymentGateway().PRODUCTS_FETCHED.GetAPIResult(Plain(items));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>Fetches a single product by its RevenueCat product id.</summary>
        public async Task<APIResult> GetProduct(string productId)
        {
            try
            {
                // The product id is placed into the path as given, without escaping or trimming.
                if (string.IsNullOrWhiteSpace(productId))
                {
                    return ErrorCodes.Get().RevenueCatPaymentGateway().PRODUCT_ID_REQUIRED.GetAPIResult();
                }

                string key = GetSecretKey();
                if (string.IsNullOrWhiteSpace(key))
                {
                    return ErrorCodes.Get().RevenueCatPaymentGateway().REVENUECAT_SECRET_KEY_MISSING.GetAPIResult();
                }

                string projectId = GetProjectId();
                if (string.IsNullOrWhiteSpace(projectId))
                {
                    return ErrorCodes.Get().RevenueCatPaymentGateway().REVENUECAT_PROJECT_ID_MISSING.GetAPIResult();
                }

                var (success, status, body, raw) = await SendRevenueCatRequestAsync(
                    HttpMethod.Get,
                    $"{RevenueCatApiV2}/projects/{projectId}/products/{productId}",
                    key
                );
                if (!success)
                {
                    return RevenueCatApiError(status, raw);
                }

                // The single-product result reuses the PRODUCTS_FETCHED code. A missing body
                // becomes an empty object.
                return SuccessCodes.Get().RevenueCatPaymentGateway().PRODUCTS_FETCHED.GetAPIResult(Plain(body ?? new JObject()));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Prices and offerings return the same offerings list.
        /// </summary>
        public Task<APIResult> GetPrices() => GetOfferingsInternalAsync();

        /// <summary>
        /// The argument is ignored; both public entry points share GetOfferingsInternalAsync.
        /// </summary>
        public Task<APIResult> GetOfferings(object obj) => GetOfferingsInternalAsync();

        /// <summary>Fetches the RevenueCat offerings catalog (project packages/offerings).</summary>
        private async Task<APIResult> GetOfferingsInternalAsync()
        {
            try
            {
                string key = GetSecretKey();
                if (string.IsNullOrWhiteSpace(key))
                {
                    return ErrorCodes.Get().RevenueCatPaymentGateway().REVENUECAT_SECRET_KEY_MISSING.GetAPIResult();
                }

                string projectId = GetProjectId();
                if (string.IsNullOrWhiteSpace(projectId))
                {
                    return ErrorCodes.Get().RevenueCatPaymentGateway().REVENUECAT_PROJECT_ID_MISSING.GetAPIResult();
                }

                var (success, status, body, raw) = await SendRevenueCatRequestAsync(
                    HttpMethod.Get,
                    $"{RevenueCatApiV2}/projects/{projectId}/offerings",
                    key
                );
                if (!success)
                {
                    return RevenueCatApiError(status, raw);
                }

                // Only the "items" array is returned. A null body gives an empty array.
                JToken items = body?["items"] ?? new JArray();
                return SuccessCodes.Get().RevenueCatPaymentGateway().OFFERINGS_FETCHED.GetAPIResult(Plain(items));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>Lists entitlements configured in the RevenueCat project.</summary>
        public async Task<APIResult> GetEntitlements(object obj)
        {
            try
            {
                string key = GetSecretKey();
                if (string.IsNullOrWhiteSpace(key))
                {
                    return ErrorCodes.Get().RevenueCatPaymentGateway().REVENUECAT_SECRET_KEY_MISSING.GetAPIResult();
                }

                string projectId = GetProjectId();
                if (string.IsNullOrWhiteSpace(projectId))
                {
                    return ErrorCodes.Get().RevenueCatPaymentGateway().REVENUECAT_PROJECT_ID_MISSING.GetAPIResult();
                }

                var (success, status, body, raw) = await SendRevenueCatRequestAsync(
                    HttpMethod.Get,
                    $"{RevenueCatApiV2}/projects/{projectId}/entitlements",
                    key
                );
                if (!success)
                {
                    return RevenueCatApiError(status, raw);
                }

                JToken items = body?["items"] ?? new JArray();
                return SuccessCodes.Get().RevenueCatPaymentGateway().ENTITLEMENTS_FETCHED.GetAPIResult(Plain(items));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        public async Task<APIResult> GetSubscriber(object obj)
        {
            try
            {
                // The id is trimmed. A null model, null id or blank id all fall through to the
                // current user's mapping.
                string appUserId = ActionHelper.DeserializeSingleValue<GetSubscriberRevenueCatModel>(obj)?.AppUserId?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(appUserId))
                {
                    // Fall back to the current user's RevenueCat app user id.
                    appUserId = await GetCurrentAppUserIdAsync();
                }
                if (string.IsNullOrWhiteSpace(appUserId))
                {
                    return ErrorCodes.Get().RevenueCatPaymentGateway().APP_USER_ID_REQUIRED.GetAPIResult();
                }

                string key = GetSecretKey();
                if (string.IsNullOrWhiteSpace(key))
                {
                    return ErrorCodes.Get().RevenueCatPaymentGateway().REVENUECAT_SECRET_KEY_MISSING.GetAPIResult();
                }

                // The app user id is percent-escaped because it is user-supplied and may contain
                // characters that are not valid in a path.
                var (success, status, body, raw) = await SendRevenueCatRequestAsync(
                    HttpMethod.Get,
                    $"{RevenueCatApiV1}/subscribers/{Uri.EscapeDataString(appUserId)}",
                    key
                );
                // Not Found is checked before the general failure test. A missing subscriber
                // therefore gets its own error code and is not logged as an API error.
                if (status == HttpStatusCode.NotFound)
                {
                    return ErrorCodes.Get().RevenueCatPaymentGateway().SUBSCRIBER_NOT_FOUND.GetAPIResult();
                }
                if (!success)
                {
                    return RevenueCatApiError(status, raw);
                }
                return SuccessCodes.Get().RevenueCatPaymentGateway().SUBSCRIBER_FETCHED.GetAPIResult(Plain(body ?? new JObject()));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        public async Task<APIResult> GrantEntitlement(object obj)
        {
            try
            {
                // Both ids are required. A null model is reported as a missing app user id.
                GrantEntitlementRevenueCatModel? model = ActionHelper.DeserializeSingleValue<GrantEntitlementRevenueCatModel>(obj);
                if (model == null || string.IsNullOrWhiteSpace(model.AppUserId))
                {
                    return ErrorCodes.Get().RevenueCatPaymentGateway().APP_USER_ID_REQUIRED.GetAPIResult();
                }
                if (string.IsNullOrWhiteSpace(model.EntitlementId))
                {
                    return ErrorCodes.Get().RevenueCatPaymentGateway().ENTITLEMENT_ID_REQUIRED.GetAPIResult();
                }

                string key = GetSecretKey();
                if (string.IsNullOrWhiteSpace(key))
                {
                    return ErrorCodes.Get().RevenueCatPaymentGateway().REVENUECAT_SECRET_KEY_MISSING.GetAPIResult();
                }

                // A blank duration defaults to "lifetime". Any other value is trimmed and sent as
                // given, without validation here.
                string duration = string.IsNullOrWhiteSpace(model.Duration) ? "lifetime" : model.Duration.Trim();
                // The request body is {"duration": value}. Both ids are trimmed and then escaped
                // into the path.
                var (success, status, body, raw) = await SendRevenueCatRequestAsync(
                    HttpMethod.Post,
                    $"{RevenueCatApiV1}/subscribers/{Uri.EscapeDataString(model.AppUserId.Trim())}/entitlements/{Uri.EscapeDataString(model.EntitlementId.Trim())}/promotional",
                    key,
                    new { duration }
                );
                if (!success)
                {
                    return RevenueCatApiError(status, raw);
                }
                return SuccessCodes.Get().RevenueCatPaymentGateway().ENTITLEMENT_GRANTED.GetAPIResult(Plain(body ?? new JObject()));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        public async Task<APIResult> RevokeEntitlement(object obj)
        {
            try
            {
                RevokeEntitlementRevenueCatModel? model = ActionHelper.DeserializeSingleValue<RevokeEntitlementRevenueCatModel>(obj);
                if (model == null || string.IsNullOrWhiteSpace(model.AppUserId))
                {
                    return ErrorCodes.Get().RevenueCatPaymentGateway().APP_USER_ID_REQUIRED.GetAPIResult();
                }
                if (string.IsNullOrWhiteSpace(model.EntitlementId))
                {
                    return ErrorCodes.Get().RevenueCatPaymentGateway().ENTITLEMENT_ID_REQUIRED.GetAPIResult();
                }

                string key = GetSecretKey();
                if (string.IsNullOrWhiteSpace(key))
                {
                    return ErrorCodes.Get().RevenueCatPaymentGateway().REVENUECAT_SECRET_KEY_MISSING.GetAPIResult();
                }

                // Revocation sends no body; only the two escaped ids in the path identify what to
                // revoke.
                var (success, status, body, raw) = await SendRevenueCatRequestAsync(
                    HttpMethod.Post,
                    $"{RevenueCatApiV1}/subscribers/{Uri.EscapeDataString(model.AppUserId.Trim())}/entitlements/{Uri.EscapeDataString(model.EntitlementId.Trim())}/revoke_promotionals",
                    key
                );
                if (!success)
                {
                    return RevenueCatApiError(status, raw);
                }
                return SuccessCodes.Get().RevenueCatPaymentGateway().ENTITLEMENT_REVOKED.GetAPIResult(Plain(body ?? new JObject()));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        // RevenueCat is a subscription entitlement service — checkout sessions,
        // payment refunds, and payment cancellation are mobile SDK-driven and not modelled here.
        public Task<APIResult> CreatePayment(CreatePaymentRequestModel request) =>
            NotSupported();

        /// <summary>
        /// Each of these operations returns the same completed OPERATION_NOT_SUPPORTED result
        /// without contacting the API.
        /// </summary>
        public Task<APIResult> VerifyPayment(string sessionId, Dictionary<string, object>? options = null) =>
            NotSupported();

        public Task<APIResult> RefundPayment(string paymentId, Dictionary<string, object>? options = null) =>
            NotSupported();

        public Task<APIResult> CancelPayment(string paymentId, Dictionary<string, object>? options = null) =>
            NotSupported();

        public Task<APIResult> AbandonCheckout(string sessionId, Dictionary<string, object>? options = null) =>
            NotSupported();

        // Product CRUD stays disabled — RevenueCat products are managed in the RevenueCat
        // dashboard (they're backed by App Store Connect / Play Console products), not via this API.
        public Task<APIResult> CreateProduct(CreateProductRequestModel request) =>
            NotSupported();

        public Task<APIResult> UpdateProduct(UpdateProductRequestModel request) =>
            NotSupported();

        public Task<APIResult> DeleteProduct(DeleteProductRequestModel request) =>
            NotSupported();

        /// <summary>
        /// Maps the generic payment lookup onto a subscriber lookup, treating paymentId as an app
        /// user id.
        /// </summary>
        public async Task<APIResult> GetPayment(string paymentId, Dictionary<string, object>? options = null)
        {
            // RevenueCat has no PaymentIntent equivalent. Treat the id as an app user id and
            // return the subscriber snapshot.
            if (string.IsNullOrWhiteSpace(paymentId))
            {
                // A blank id is rejected here. GetSubscriber would otherwise fall back to the
                // current user's mapping and return a different subscriber.
                return ErrorCodes.Get().RevenueCatPaymentGateway().APP_USER_ID_REQUIRED.GetAPIResult();
            }
            // The typed model is passed in as the object argument, and GetSubscriber reads it back
            // through DeserializeSingleValue.
            return await GetSubscriber(new GetSubscriberRevenueCatModel { AppUserId = paymentId });
        }

        /// <summary>
        /// Returns an already completed task, so callers can await it without any work being
        /// scheduled.
        /// </summary>
        private Task<APIResult> NotSupported() =>
            Task.FromResult(ErrorCodes.Get().RevenueCatPaymentGateway().OPERATION_NOT_SUPPORTED.GetAPIResult());

        public async Task<APIResult> GetHistory(Guid userId, string? storeId = null)
        {
            try
            {
                // Guid.Empty means "current user". The id is then resolved from the HTTP context
                // through the authentication provider.
                if (userId == Guid.Empty)
                {
                    userId = await GetUserId();
                }

                if (userId == Guid.Empty)
                {
                    return ErrorCodes.Get().Authentication().USER_NOT_FOUND.GetAPIResult();
                }

                // Filters on CreatedBy. Webhook records get CreatedBy only when their app user id
                // maps to a host user, so unmapped events never appear in any user's history.
                var parameters = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "CreatedBy",
                        Condition = AttributeCondition.Equal,
                        Value = userId,
                    },
                };

                // The store filter is optional, is trimmed, and must match the stored value
                // exactly.
                if (!string.IsNullOrWhiteSpace(storeId))
                {
                    parameters.Add(new DatabaseQuerySearchItem
                    {
                        Name = "Store",
                        Condition = AttributeCondition.Equal,
                        Value = storeId.Trim(),
                    });
                }

                APIResult response = await GetRecordsActionResult(
                    "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_TRANSACTIONS",
                    parameters
                );
                if (!response.Success)
                {
                    return response;
                }
                // Any other data shape, including null, is reported as an empty history rather
                // than an error.
                var transactions = response.Data as List<Dictionary<string, object>>;
                if (transactions == null)
                {
                    return SuccessCodes.Get().PaymentGateway().PAYMENT_HISTORY_FETCHED.GetAPIResult(Array.Empty<object>());
                }

                // Newest first, keyed by PurchasedAt, then EventAt, then DateTime.MinValue. For
                // example, a record with only EventAt 10:00 sorts after one with PurchasedAt
                // 11:00, and a record with neither sorts last.
                var ordered = transactions
                    .OrderByDescending(transaction => ParseDate(transaction.GetValueOrDefault("PurchasedAt"))
                        ?? ParseDate(transaction.GetValueOrDefault("EventAt"))
                        ?? DateTime.MinValue)
                    .ToList();
                return SuccessCodes.Get().PaymentGateway().PAYMENT_HISTORY_FETCHED.GetAPIResult(ordered);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, ex.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// Receives RevenueCat server-to-server event notifications. Authorization is enforced by
        /// comparing the webhook <c>Authorization</c> header with the configured shared secret in a
        /// fixed-time manner. Events whose <c>EventId</c> is already stored in the transactions
        /// collection are acknowledged without being recorded again.
        /// </summary>
        public async Task<APIResult> HandleWebhook(object obj)
        {
            // Signature carries the incoming Authorization header value, and Payload carries the
            // raw request body text.
            var request = ActionHelper.DeserializeSingleValue<HandleWebhookRequestModel>(obj);
            string rawPayload = request?.Payload ?? "";
            string? headerValue = request?.Signature;
            try
            {
                // Checks run in a fixed order: payload present, secret configured, header matches,
                // then JSON parse. An unauthorised caller never gets its payload parsed.
                if (string.IsNullOrWhiteSpace(rawPayload))
                {
                    return ErrorCodes.Get()
                        .RevenueCatPaymentGateway()
                        .WEBHOOK_EVENT_PAYLOAD_INVALID
                        .GetAPIResult("Webhook payload is required.");
                }

                // Holds the configured shared value the Authorization header must equal. A blank
                // value rejects every webhook.
                string jid = GetWebhookAuthHeader();
                if (string.IsNullOrWhiteSpace(jid))
                {
                    return ErrorCodes.Get().RevenueCatPaymentGateway()
                        .REVENUECAT_WEBHOOK_SECRET_MISSING.GetAPIResult();
                }
                // A null header is compared as "", which cannot equal a non-blank secret. The
                // comparison is over the UTF-8 bytes of both strings.
                if (!FixedTimeEquals(headerValue ?? "", jid))
                {
                    return ErrorCodes.Get().RevenueCatPaymentGateway()
                        .WEBHOOK_AUTHORIZATION_INVALID.GetAPIResult();
                }

                JObject root;
                try
                {
                    // A JSON array or scalar at the root also throws here and is reported as
                    // invalid JSON.
                    root = JObject.Parse(rawPayload);
                }
                catch (JsonException)
                {
                    return ErrorCodes.Get()
                        .RevenueCatPaymentGateway()
                        .WEBHOOK_EVENT_PAYLOAD_INVALID
                        .GetAPIResult("Payload is not valid JSON.");
                }

                // RevenueCat wraps the event under "event".
                if (root["event"] is not JObject evt)
                {
                    return ErrorCodes.Get().RevenueCatPaymentGateway()
                        .WEBHOOK_EVENT_PAYLOAD_INVALID.GetAPIResult("Missing event object.");
                }

                // Missing id or type becomes "". An empty type later maps to the status "Unknown".
                string eventId = evt.Value<string>("id") ?? "";
                string eventType = evt.Value<string>("type") ?? "";
                // app_user_id is preferred and original_app_user_id is the fallback. The result is
                // used both to store the record and to look up the host user.
                string appUserId = evt.Value<string>("app_user_id")
                                   ?? evt.Value<string>("original_app_user_id")
                                   ?? "";

                // Events with a blank id are never checked for duplicates, so each delivery of
                // such an event is stored again.
                if (!string.IsNullOrWhiteSpace(eventId) && await TransactionEventExistsAsync(eventId))
                {
                    return SuccessCodes.Get().PaymentGateway().WEBHOOK_HANDLED.GetAPIResult();
                }

                // The stored record keeps the raw event type alongside the derived Status, plus
                // product, store, environment and currency strings, with "" for any missing field.
                var transaction = new Dictionary<string, object>
                {
                    { "EventId", eventId },
                    { "EventType", eventType },
                    { "Status", MapEventTypeToStatus(eventType) },
                    { "AppUserId", appUserId },
                    { "ProductId", evt.Value<string>("product_id") ?? "" },
                    {
                        "EntitlementIds",
                        string.Join(
                            ",",
                            (evt["entitlement_ids"] as JArray)?.Select(x => x.ToString()) ?? Array.Empty<string>()
                        )
                    },
                    { "Store", evt.Value<string>("store") ?? "" },
                    { "Environment", evt.Value<string>("environment") ?? "" },
                    { "Currency", evt.Value<string>("currency") ?? "" },
                };

                // Present only on purchase-type events.
                decimal? amount = evt.Value<decimal?>("price");
                // Amount, PurchasedAt and ExpiresAt are added only when the event carries them, so
                // readers must handle records without these keys.
                if (amount.HasValue)
                {
                    transaction["Amount"] = amount.Value;
                }
                DateTime? purchasedAt = ParseEpochMs(evt.Value<long?>("purchased_at_ms"));
                if (purchasedAt.HasValue)
                {
                    transaction["PurchasedAt"] = purchasedAt.Value;
                }
                DateTime? expiresAt = ParseEpochMs(evt.Value<long?>("expiration_at_ms"));
                if (expiresAt.HasValue)
                {
                    transaction["ExpiresAt"] = expiresAt.Value;
                }

                // EventAt is the time of receipt in UTC, not a time taken from the payload.
                // GetHistory uses it when PurchasedAt is absent.
                transaction["EventAt"] = DateTime.UtcNow;

                // Attach the workspace user if we can resolve one from the customers collection.
                Guid? workspaceUserId = await ResolveWorkspaceUserIdAsync(appUserId);
                // Without a mapping, no CreatedBy is written. InsertRecordActionResult then falls
                // back to the user of the current HTTP context.
                if (workspaceUserId.HasValue)
                {
                    transaction["CreatedBy"] = workspaceUserId.Value;
                }

                APIResult insertResult = await InsertRecordActionResult(
                    "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_TRANSACTIONS",
                    transaction,
                    workspaceUserId
                );
                // A failed insert returns the database result rather than WEBHOOK_HANDLED, so the
                // sender sees a failure.
                if (!insertResult.Success)
                {
                    _logger.LogWarning(
                        "RevenueCat webhook {EventId} ({EventType}) failed to record transaction: {Message}",
                        eventId,
                        eventType,
                        insertResult.AdditionalErrorInformation ?? insertResult.Message
                    );
                    return insertResult;
                }

                return SuccessCodes.Get().PaymentGateway().WEBHOOK_HANDLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "RevenueCat webhook processing failed.");
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        private static string MapEventTypeToStatus(string eventType)
        {
            // Matching ignores case. For example, "cancellation" becomes "Cancelled". An unlisted
            // type such as "Foo" is stored unchanged, and an empty type becomes "Unknown".
            return (eventType ?? "").ToUpperInvariant() switch
            {
                "INITIAL_PURCHASE" or "RENEWAL" or "UNCANCELLATION" or "PRODUCT_CHANGE" or "NON_RENEWING_PURCHASE" or "TRANSFER" => "Active",
                "CANCELLATION" => "Cancelled",
                "EXPIRATION" => "Expired",
                "BILLING_ISSUE" => "BillingIssue",
                "SUBSCRIPTION_PAUSED" => "Paused",
                "REFUND" => "Refunded",
                _ => string.IsNullOrWhiteSpace(eventType) ? "Unknown" : eventType,
            };
        }

        /// <summary>
        /// Returns true only when the lookup succeeds and finds at least one record. A failed
        /// lookup returns false, so the event is recorded.
        /// </summary>
        private async Task<bool> TransactionEventExistsAsync(string eventId)
        {
            APIResult response = await GetRecordsActionResult(
                "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_TRANSACTIONS",
                new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "EventId",
                        Condition = AttributeCondition.Equal,
                        Value = eventId,
                    },
                }
            );

            return response.Success && response.Data is List<Dictionary<string, object>> items && items.Count > 0;
        }

        /// <summary>
        /// Returns the first matching row's AppUserId. It returns "" when no user is signed in, the
        /// lookup fails, or no mapping exists.
        /// </summary>
        private async Task<string> GetCurrentAppUserIdAsync()
        {
            Guid userId = await GetUserId();
            if (userId == Guid.Empty)
            {
                return "";
            }
            APIResult response = await GetRecordsActionResult(
                "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_CUSTOMERS",
                new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "User",
                        Condition = AttributeCondition.Equal,
                        Value = userId,
                    },
                }
            );
            if (response.Success && response.Data is List<Dictionary<string, object>> rows && rows.Count > 0)
            {
                return rows.First().GetValueOrDefault("AppUserId")?.ToString() ?? "";
            }
            return "";
        }

        /// <summary>
        /// Reverse mapping from app user id to host user. A blank id returns null without touching
        /// the database.
        /// </summary>
        private async Task<Guid?> ResolveWorkspaceUserIdAsync(string appUserId)
        {
            if (string.IsNullOrWhiteSpace(appUserId))
            {
                return null;
            }
            APIResult response = await GetRecordsActionResult(
                "OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_CUSTOMERS",
                new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem
                    {
                        Name = "AppUserId",
                        Condition = AttributeCondition.Equal,
                        Value = appUserId,
                    },
                }
            );
            if (response.Success && response.Data is List<Dictionary<string, object>> rows && rows.Count > 0)
            {
                // The stored User value may come back as a Guid or as text. Anything that cannot
                // be parsed as a Guid gives null.
                object? value = rows.First().GetValueOrDefault("User");
                if (value is Guid guid)
                {
                    return guid;
                }
                if (Guid.TryParse(value?.ToString(), out Guid parsed))
                {
                    return parsed;
                }
            }
            return null;
        }

        /// <summary>
        /// Wraps the database provider's GetRecords action. Parameters are ANDed filters, and null
        /// parameters or settings are passed through unchanged.
        /// </summary>
        private async Task<APIResult> GetRecordsActionResult(
            string collection,
            List<DatabaseQuerySearchItem>? parameters = null,
            SelectSettings? selectSettings = null
        )
        {
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = collection,
                    Parameters = parameters,
                    SelectSettings = selectSettings,
                },
            };
            return await _componentContext.Actions.RunAction(request);
        }

        private async Task<APIResult> InsertRecordActionResult(
            string collection,
            Dictionary<string, object> data,
            Guid? userId = null
        )
        {
            // A null userId is replaced with the current HTTP user, which is Guid.Empty when there
            // is none.
            userId ??= await GetUserId();
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertRecord,
                Data = new InsertRecordModel
                {
                    Collection = collection,
                    Data = data,
                    UserId = userId,
                },
            };
            return await _componentContext.Actions.RunAction(request);
        }

        private async Task<Guid> GetUserId()
        {
            // Without an HTTP context, an empty principal is sent. The provider's answer then
            // decides the id.
            ClaimsPrincipal claimsPrincipal = _httpContextAccessor?.HttpContext?.User ?? new ClaimsPrincipal();
            Guid userId = Guid.Empty;
            var request = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().GetUserId,
                Data = new GetUserIdModel
                {
                    User = claimsPrincipal,
                },
            };
            APIResult result = await _componentContext.Actions.RunAction(request);
            if (result.Success && result.Data != null)
            {
                // Data is cast directly to Guid. A failed result or null data leaves Guid.Empty.
                userId = (Guid)result.Data;
            }

            return userId;
        }

        /// <summary>
        /// Accepts stored DateTime values as they are and otherwise parses the text form with the
        /// current culture. Null or unparseable input gives null, which GetHistory then sorts last.
        /// </summary>
        private static DateTime? ParseDate(object? value)
        {
            if (value == null)
            {
                return null;
            }
            if (value is DateTime dt)
            {
                return dt;
            }
            return DateTime.TryParse(value.ToString(), out DateTime parsed) ? parsed : null;
        }

        /// <summary>RevenueCat event timestamps are in epoch milliseconds.</summary>
        private static DateTime? ParseEpochMs(long? epochMs)
        {
            if (!epochMs.HasValue)
            {
                return null;
            }
            // The result has Kind Utc. For example, 1500 ms gives 1.5 seconds after the Unix
            // epoch.
            return DateTimeOffset.FromUnixTimeMilliseconds(epochMs.Value).UtcDateTime;
        }


        /// <summary>The host writes results with System.Text.Json, which can't write a JToken; this hands it the same JSON.</summary>
        private static System.Text.Json.JsonElement Plain(JToken token) =>
            System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(token.ToString(Formatting.None));

        /// <summary>
        /// Inputs of different byte lengths return false. For equal lengths, every byte is compared
        /// regardless of where the first difference occurs.
        /// </summary>
        private static bool FixedTimeEquals(string a, string b)
        {
            byte[] aBytes = Encoding.UTF8.GetBytes(a);
            byte[] bBytes = Encoding.UTF8.GetBytes(b);
            return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
        }
    }
}
