/*
 * Exposes translation, locale, currency, language and i18n-label operations by unpacking each
 * request object into typed values and forwarding the call through CallPlugin to one
 * internationalization plugin taken from the component context. CallPlugin prefers the configured
 * default plugin and otherwise uses the first matching one, and it turns a missing plugin or any
 * thrown exception into an error result. Install and UnInstall drive the database provider through
 * actions: they create and then fill five collections from installation definition files, and on
 * removal they delete the rows before dropping the collections. The component context is the
 * shared source of plugins, config, storage and actions. The HTTP context accessor supplies the
 * current user or request context for write operations.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Internationalization;
using TalteRex.Core;
using TalteRex.Core.Environment;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace TalteRex.Provider.Internationalization
{
    public class InternationalizationProvider : TalteRexProviderBase, IInternationalizationProvider
    {
        public override string GetCode()
        {
            // This code is the key under which SaveConfiguration and the Data install phase store
            // config values, and it is the Code sent when collection rows are deleted during
            // uninstall.
            return "OBROVIK_PROVIDER_INTERNATIONALIZATION";
        }
        // Constructor with HttpContextAccessor
        public InternationalizationProvider(IComponentContext componentContext, IHttpContextAccessor httpContextAccessor) : base()
        {
            // Construction fails at once without a component context, because every method reads
            // plugins, config, storage or actions from it; the HTTP context accessor is stored
            // without any check.
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in InternationalizationProvider");
            _contextAccessor = httpContextAccessor;
        }
        public override bool IsRequired => true;

        // Private fields

        private readonly IHttpContextAccessor _contextAccessor;
        private readonly IComponentContext _componentContext;

        // Plugin call helper method
        public async Task<APIResult> CallPlugin(Func<IInternationalizationProviderPlugin, Task<APIResult>> func)
        {
            try
            {
                // Only plugins that implement the internationalization plugin interface count
                // here. With none, PLUGIN_NOT_FOUND is returned before the default plugin is even
                // read.
                var plugins = _componentContext.GetProviderPlugins().OfType<IInternationalizationProviderPlugin>().ToList();
                if (plugins.Any() == false)
                {
                    return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
                }

                // Get the default plugin or fallback to the first available one
                var defaultPlugin = _componentContext.GetProviderDefaultPlugin() as IInternationalizationProviderPlugin;
                // The default is used only if it is an internationalization plugin. A default of
                // any other type casts to null, so the first entry of the filtered list is used
                // instead: for example, a default database plugin gives null here, and plugins[0]
                // is called.
                var plugin = defaultPlugin ?? plugins.FirstOrDefault();

                if (plugin == null)
                {
                    return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
                }

                // The delegate's own APIResult is passed back unchanged, including failures that
                // the plugin reports itself.
                return await func(plugin);
            }
            catch (Exception ex)
            {
                // An exception thrown during plugin lookup or inside the delegate is reported
                // under PLUGIN_NOT_FOUND with the exception message appended, so callers always
                // receive a result instead of an exception from this method.
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult($"Plugin call failed: {ex.Message}");
            }
        }

        // ***** Installation methods *****
        public override void Load()
        {
            bool success = true;
            // This counts provider plugins of any type, not only internationalization ones. Status
            // is set to loaded when at least one exists and to not-loaded otherwise.
            var pluginCheck = _componentContext.GetProviderPlugins();
            if (!pluginCheck.Any())
            {
                success = false;
            }

            Status = success ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult() : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
        }

        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            // A null dictionary is treated as empty, so the lookups below return null instead of
            // throwing.
            configs ??= new Dictionary<string, object>();
            var providerPluginKey = OBROVIKConfiguration.Get().Provider().Internationalization().InternationalizationProviderDefaultPlugin;
            var providerPluginValue = configs.GetValueOrDefault(providerPluginKey)?.ToString();
            // A missing or blank default-plugin value falls back to the code of the first plugin
            // in the context. With no plugins at all, PLUGIN_NOT_FOUND is returned and neither the
            // plugin nor the locale is written.
            if (string.IsNullOrWhiteSpace(providerPluginValue))
            {
                var firstPlugin = _componentContext.GetProviderPlugins().FirstOrDefault();
                if (firstPlugin == null)
                {
                    return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
                }
                providerPluginValue = firstPlugin.GetCode();
            }
            // Values are stored under this provider's code, the same scope that the Data install
            // phase writes to.
            _componentContext.Config.SetConfig(GetCode(), providerPluginKey, providerPluginValue);

            var localePluginKey = OBROVIKConfiguration.Get().Provider().Internationalization().InternationalizationProviderDefaultLocale;
            var providerPluginLocale = configs.GetValueOrDefault(localePluginKey)?.ToString();
            // The locale is trimmed, and a missing value is stored as an empty string rather than
            // left unset; for example, " en-US " becomes "en-US" and an absent key becomes "".
            _componentContext.Config.SetConfig(GetCode(), localePluginKey, providerPluginLocale?.Trim() ?? "");

            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user = null)
        {
            try
            {
                var code = GetCode();
                // Both the Schema and Data phases walk these five files in this order and read
                // each one again for each phase. Files are read through the injected context's
                // storage, while the actions run through the context passed in as a parameter.
                var definitionFilesName = new List<string> {
                    "OBROVIK_PROVIDER_INTERNATIONALIZATION_CURRENCIES.json",
                    "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALES.json",
                    "OBROVIK_PROVIDER_INTERNATIONALIZATION_I18N.json",
                    "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS.json",
                    "OBROVIK_PROVIDER_INTERNATIONALIZATION_LANGUAGES.json"
                };

                if (phase == OBROVIKInstallationPhase.PreInstall)
                {
                    // PreInstall does no work and only reports success.
                    return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKInstallationPhase.Schema)
                {
                    foreach (string fileName in definitionFilesName)
                    {
                        var definitionFile = _componentContext.Storage.ReadFileFromInstallation(fileName);
                        var request = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                            Data = new CreateCollectionUsingDefinitionFileObjectModel
                            {
                                CollectionDefinition = definitionFile
                            }
                        };
                        // Each file becomes a create-collection action for the database provider.
                        var result = await componentContext.Actions.RunAction(request);
                        if (!result.Success)
                        {
                            // The first failing file ends the phase and its result is returned;
                            // collections created earlier in the loop are not removed here.
                            return result;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKInstallationPhase.Data)
                {
                    foreach (string fileName in definitionFilesName)
                    {
                        var definitionFile = _componentContext.Storage.ReadFileFromInstallation(fileName);
                        var request = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                            Data = new InsertCollectionInformationModel
                            {
                                CollectionDefinition = definitionFile
                            }
                        };
                        // The same files are sent again, this time as data inserts into the
                        // collections the Schema phase created.
                        var result = await componentContext.Actions.RunAction(request);
                        if (!result.Success)
                        {
                            return result;
                        }
                    }

                    var defaultLocaleKey = OBROVIKConfiguration.Get().Provider().Internationalization().InternationalizationProviderDefaultLocale;
                    // After the data inserts, the default locale config under this provider's code
                    // is reset to an empty string, replacing any value stored there before.
                    componentContext.Config.SetConfig(GetCode(), defaultLocaleKey, "");
                    return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
                }
                // Any other phase reports the component as installed without doing any work.
                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                // Exceptions from file reads or actions become a GENERIC error result carrying the
                // exception message.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
            }
        }

        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                // These names match the install files without ".json", listed in reverse order.
                // The Data phase deletes each collection's rows tagged with this provider's code,
                // and the Schema phase drops the collections themselves.
                var collections = new List<string> {
                    "OBROVIK_PROVIDER_INTERNATIONALIZATION_LANGUAGES",
                    "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS",
                    "OBROVIK_PROVIDER_INTERNATIONALIZATION_I18N",
                    "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALES",
                    "OBROVIK_PROVIDER_INTERNATIONALIZATION_CURRENCIES"
                };
                var code = GetCode();
                if (phase == OBROVIKUnInstallationPhase.PreUninstall)
                {
                    return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKUnInstallationPhase.Data)
                {
                    foreach (string collection in collections)
                    {
                        var request = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                            Data = new DeleteCollectionInformationModel
                            {
                                Code = code,
                                CollectionName = collection
                            }
                        };
                        var result = await componentContext.Actions.RunAction(request);
                        if (!result.Success)
                        {
                            // The first failed delete stops the loop and its result is returned,
                            // leaving the remaining collections untouched.
                            return result;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
                }
                else if (phase == OBROVIKUnInstallationPhase.Schema)
                {
                    foreach (string collection in collections)
                    {
                        var request = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollection,
                            Data = new DeleteCollectionModel
                            {
                                Collection = collection
                            }
                        };
                        var result = await componentContext.Actions.RunAction(request);
                        if (!result.Success)
                        {
                            return result;
                        }
                    }
                    return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
                }
                // Phases other than PreUninstall, Data and Schema report success without doing any
                // work.
                return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                // Failures are turned into a GENERIC error result in the same way as in Install.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
            }
        }

        // ***** IInternationalizationProvider plugin methods with APIResult wrapper responses *****
        public async Task<APIResult> GetTranslationsByLocale(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetTranslationsByLocaleRequest>(obj);
            // A null request becomes an empty locale string, so the plugin is still called.
            var locale = requestData?.Locale ?? "";
            return await CallPlugin(async plugin => await plugin.GetTranslationsByLocale(locale));
        }

        public async Task<APIResult> GetTranslations(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetTranslationsRequest>(obj);
            var filterText = requestData?.FilterText ?? "";
            // Missing paging values are passed on as -1, and the plugin decides how to read them.
            // A missing filter becomes an empty string.
            var pageSize = requestData?.PageSize ?? -1;
            var page = requestData?.Page ?? -1;
            return await CallPlugin(async plugin => await plugin.GetTranslations(filterText, pageSize, page));
        }

        public async Task<APIResult> GetData()
        {
            // Takes no input and returns whatever the selected plugin returns.
            return await CallPlugin(async plugin => await plugin.GetData());
        }

        public async Task<APIResult> AddI18n(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<AddI18nRequest>(obj);
            // The principal is read from the current HTTP context before any plugin is chosen, so
            // this happens even when no plugin exists.
            var user = _contextAccessor.HttpContext.User;
            var label = requestData?.Label ?? "";
            
            // Extract userId from user claims
            Guid userId = Guid.Empty;
            var getUserIdRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().GetUserId,
                Data = new GetUserIdModel { User =  user}
            };
            // The user id is resolved through the authentication provider's GetUserId action, not
            // read from the claims here.
            var userIdResult = await _componentContext.Actions.RunAction(getUserIdRequest);
            if (userIdResult.Success && userIdResult.Data != null)
            {
                // Data is unboxed as a Guid, so the action must return a boxed Guid. When the
                // action fails or returns null, Guid.Empty is passed to the plugin as the user.
                userId = (Guid)userIdResult.Data;
            }
            
            return await CallPlugin(async plugin => await plugin.AddI18n(label, userId));
        }

        public async Task<APIResult> AddUpdateTranslation(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<AddUpdateTranslationsRequest>(obj);
            var context = _contextAccessor.HttpContext;
            
            // The deserialized request, possibly null, is forwarded as it is along with the whole
            // HTTP context. No user id is resolved here, so the plugin works with the context
            // itself.
            return await CallPlugin(async plugin => await plugin.AddUpdateTranslation(requestData, context));
        }

        public async Task<APIResult> DeleteTranslations(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<DeleteTranslationsRequest>(obj);
            // Missing ids become an empty list, while the i18n id stays nullable and is forwarded
            // as null when absent.
            var translationIds = requestData?.TranslationIds ?? new List<Guid>();
            var i18nId = requestData?.I18nId;
            var context = _contextAccessor.HttpContext;
            return await CallPlugin(async plugin => await plugin.DeleteTranslations(translationIds, i18nId, context));
        }

        public async Task<APIResult> InsertLocale(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<InsertLocaleRequest>(obj);
            // Data must be a Dictionary<string, object> or null; null becomes an empty dictionary,
            // so the plugin never receives null.
            var localeData = (Dictionary<string, object>)requestData?.Data ?? new Dictionary<string, object>();
            var user = _contextAccessor.HttpContext.User;
            
            // Extract userId from user claims
            Guid userId = Guid.Empty;
            var getUserIdRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().GetUserId,
                Data = new GetUserIdModel { User =  user}
            };
            // Same user-id resolution as in AddI18n, with Guid.Empty as the fallback.
            var userIdResult = await _componentContext.Actions.RunAction(getUserIdRequest);
            if (userIdResult.Success && userIdResult.Data != null)
            {
                userId = (Guid)userIdResult.Data;
            }
            
            return await CallPlugin(async plugin => await plugin.InsertLocale(localeData, userId));
        }

        public async Task<APIResult> UpdateLocale(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<UpdateLocaleRequest>(obj);
            // A missing id becomes Guid.Empty and is still sent to the plugin, which handles a
            // lookup that matches nothing.
            var id = requestData?.Id ?? Guid.Empty;
            var data = (Dictionary<string, object>)requestData?.Data ?? new Dictionary<string, object>();
            var context = _contextAccessor.HttpContext;
            return await CallPlugin(async plugin => await plugin.UpdateLocale(id, data, context));
        }

        public async Task<APIResult> DeleteLocale(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<DeleteLocaleRequest>(obj);
            // Same Guid.Empty fallback as in UpdateLocale; the HTTP context goes along for the
            // plugin's own use.
            var id = requestData?.Id ?? Guid.Empty;
            var context = _contextAccessor.HttpContext;
            return await CallPlugin(async plugin => await plugin.DeleteLocale(id, context));
        }

        public async Task<APIResult> InsertCurrency(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<InsertCurrencyRequest>(obj);
            // Same dictionary cast and empty fallback as in InsertLocale.
            var currencyData = (Dictionary<string, object>)requestData?.Data ?? new Dictionary<string, object>();
            var user = _contextAccessor.HttpContext.User;
            
            // Extract userId from user claims
            Guid userId = Guid.Empty;
            var getUserIdRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().GetUserId,
                Data = new GetUserIdModel { User =  user}
            };
            // Same user-id resolution as in AddI18n; a failed lookup leaves the creator as
            // Guid.Empty.
            var userIdResult = await _componentContext.Actions.RunAction(getUserIdRequest);
            if (userIdResult.Success && userIdResult.Data != null)
            {
                userId = (Guid)userIdResult.Data;
            }
            
            return await CallPlugin(async plugin => await plugin.InsertCurrency(currencyData, userId));
        }

        public async Task<APIResult> UpdateCurrency(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<UpdateCurrencyRequest>(obj);
            // Id and data fall back to Guid.Empty and an empty dictionary, as in UpdateLocale.
            var id = requestData?.Id ?? Guid.Empty;
            var data = (Dictionary<string, object>)requestData?.Data ?? new Dictionary<string, object>();
            var context = _contextAccessor.HttpContext;
            return await CallPlugin(async plugin => await plugin.UpdateCurrency(id, data, context));
        }

        public async Task<APIResult> DeleteCurrency(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<DeleteCurrencyRequest>(obj);
            // A missing id is forwarded as Guid.Empty.
            var id = requestData?.Id ?? Guid.Empty;
            var context = _contextAccessor.HttpContext;
            return await CallPlugin(async plugin => await plugin.DeleteCurrency(id, context));
        }

        public async Task<APIResult> InsertLanguage(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<InsertLanguageRequest>(obj);
            // Same dictionary cast and empty fallback as the other insert methods.
            var languageData = (Dictionary<string, object>)requestData?.Data ?? new Dictionary<string, object>();
            var user = _contextAccessor.HttpContext.User;
            
            // Extract userId from user claims
            Guid userId = Guid.Empty;
            var getUserIdRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().GetUserId,
                Data = new GetUserIdModel { User =  user}
            };
            // Same user-id resolution as in AddI18n.
            var userIdResult = await _componentContext.Actions.RunAction(getUserIdRequest);
            if (userIdResult.Success && userIdResult.Data != null)
            {
                userId = (Guid)userIdResult.Data;
            }
            
            return await CallPlugin(async plugin => await plugin.InsertLanguage(languageData, userId));
        }

        public async Task<APIResult> UpdateLanguage(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<UpdateLangugaeRequest>(obj);
            // Id and data fall back to Guid.Empty and an empty dictionary before the plugin call.
            var id = requestData?.Id ?? Guid.Empty;
            var data = (Dictionary<string, object>)requestData?.Data ?? new Dictionary<string, object>();
            var context = _contextAccessor.HttpContext;
            return await CallPlugin(async plugin => await plugin.UpdateLanguage(id, data, context));
        }

        public async Task<APIResult> DeleteLanguage(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<DeleteLanguageRequest>(obj);
            var context = _contextAccessor.HttpContext;
            // A missing id is forwarded as Guid.Empty together with the HTTP context.
            var id = requestData?.Id ?? Guid.Empty;
            return await CallPlugin(async plugin => await plugin.DeleteLanguage(id, context));
        }

        public async Task<APIResult> GetUserLocale(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<GetUserLocaleModel>(obj);
            // A null request or locale becomes an empty string, and the plugin decides what an
            // empty locale resolves to.
            var locale = requestData?.Locale ?? "";
            return await CallPlugin(async plugin => await plugin.GetUserLocale(locale));
        }
    }
}
