/*
 * Acts as the internationalization component: it reports whether it loaded, saves default
 * settings, installs and removes its database collections in phases, and hands every locale,
 * currency, language and translation request to one backing plugin. Each public request method
 * turns the incoming object into a request model, fills in defaults for missing fields, and then
 * goes through CallPlugin, which picks the plugin and turns exceptions into error results. Insert
 * methods first ask the authentication provider's GetUserId action for the current user's id.
 * Update, delete and translation-edit methods pass the whole HttpContext to the plugin instead.
 * All methods share the injected component context and HTTP context accessor.
 */
using System.Security.Claims;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Internationalization;
using TalteRex.Core.Environment;
using static TalteRex.Abstractions.Core.ActionHelper;

using Microsoft.AspNetCore.Http;

namespace TalteRex.Provider.Internationalization;

public class InternationalizationProvider : TalteRexProviderBase, IInternationalizationProvider
{
    /// <summary>
    /// Gives each request method the current HttpContext: insert methods read its User for the
    /// GetUserId lookup, while update, delete and translation-edit methods pass the context itself
    /// to the plugin.
    /// </summary>
    private readonly IHttpContextAccessor _contextAccessor;
    /// <summary>
    /// Set once in the constructor and never null afterwards; it supplies the plugin list, the
    /// default plugin, the config store, the installation files and the action runner.
    /// </summary>
    private readonly IComponentContext _componentContext;

    /// <summary>
    /// This code is also the config section under which SaveConfiguration stores its two keys, and
    /// the Code sent when uninstall deletes collection information.
    /// </summary>
    public override string GetCode()
    {
        return "OBROVIK_PROVIDER_INTERNATIONALIZATION";
    }

    public override bool IsRequired => true;

    /// <summary>
    /// The only success condition is that at least one provider plugin is registered; with an empty
    /// plugin list, Status becomes COMPONENT_NOT_LOADED.
    /// </summary>
    public override void Load()
    {
        var isSuccessful = true;

        var plugins = _componentContext.GetProviderPlugins();
        if (!plugins.Any())
        {
            isSuccessful = false;
        }
        Status = isSuccessful
            ? SuccessCodesExtensions.GetAPIResult(
                SuccessCodes.Get().TalteRex().COMPONENT_LOADED
            )
            : ErrorCodesExtensions.GetAPIResult(
                ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED
            );
    }

    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {

        // A null dictionary is treated like an empty one, so both settings below fall back to
        // their defaults instead of throwing.
        configs ??= new Dictionary<string, object>();

        var key = OBROVIKConfiguration.Get().Provider().Internationalization().InternationalizationProviderDefaultPlugin;
        var value = configs.GetValueOrDefault(key)?.ToString();


        // A missing or whitespace-only plugin value stores the code of the first registered
        // plugin; for example, configs = {} stores the first plugin's code, while a given value is
        // stored without trimming. With no plugins at all, PLUGIN_NOT_FOUND is returned.
        if (string.IsNullOrWhiteSpace(value) && !_componentContext.GetProviderPlugins().Any())
        {
            return ErrorCodesExtensions.GetAPIResult(ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND);
        }
        _componentContext.Config.SetConfig(GetCode(), key, string.IsNullOrWhiteSpace(value) ? _componentContext.GetProviderPlugins().First().GetCode() : value).ConfigureAwait(false).GetAwaiter().GetResult();

        var localeKey = OBROVIKConfiguration.Get().Provider().Internationalization().InternationalizationProviderDefaultLocale;
        var localeValue = configs.GetValueOrDefault(localeKey)?.ToString();

        // Unlike the plugin value, the locale is trimmed, and a missing locale is stored as an
        // empty string; for example, " en-US " is saved as "en-US".
        _componentContext.Config.SetConfig(GetCode(), localeKey, localeValue?.Trim() ?? "").ConfigureAwait(false).GetAwaiter().GetResult();

        return SuccessCodesExtensions.GetAPIResult(
            SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY
        );
    }

    /// <summary>
    /// Each call handles one phase: PreInstall does nothing, SCHEMA creates the five collections from
    /// their definition files, and DATA inserts collection information from the same files. Any
    /// other phase reports COMPONENT_INSTALLED. Any exception becomes a GENERIC error that carries
    /// the exception message.
    /// </summary>
    public override async Task<APIResult> Install(
        OBROVIKInstallationPhase phase,
        IComponentContext componentContext,
        Dictionary<string, object>? user = null
    )
    {
        try
        {
            var _code = GetCode();
            // Definition files are read from the installation storage by these names. Both the
            // SCHEMA and DATA phases walk them in this order.
            var files = new List<string>
            {
                "OBROVIK_PROVIDER_INTERNATIONALIZATION_CURRENCIES.json",
                "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALES.json",
                "OBROVIK_PROVIDER_INTERNATIONALIZATION_I18N.json",
                "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS.json",
                "OBROVIK_PROVIDER_INTERNATIONALIZATION_LANGUAGES.json"
            };

            if (phase == OBROVIKInstallationPhase.PreInstall)
            {
                return SuccessCodesExtensions.GetAPIResult(
                    SuccessCodes.Get().TalteRex().PRE_INSTALLED
                );
            }

            if (phase == OBROVIKInstallationPhase.Schema)
            {
                foreach (var file in files)
                {
                    // The definition file is read through the constructor's _componentContext, but
                    // the action runs through the componentContext parameter with a null user.
                    var request = new TalteRexComponentActionRequest()
                    {
                        Action = ProviderActionsExtension
                            .Provider(Actions.Get())
                            .Database()
                            .CreateCollectionUsingDefinitionFileObject,
                        Data = new CreateCollectionUsingDefinitionFileObjectModel
                        {
                            CollectionDefinition =
                                _componentContext.Storage.ReadFileFromInstallation(file),
                        },
                    };

                    var result =
                        await componentContext.Actions.RunAction(
                            request,
                            null
                        );
                    // The loop stops at the first failed action and returns that failure as it is.
                    // Collections already created in earlier iterations are not removed.
                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodesExtensions.GetAPIResult(
                    SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED
                );
            }
            else if (phase == OBROVIKInstallationPhase.Data)
            {
                // This reads the same definition files again, this time for
                // InsertCollectionInformation, so the SCHEMA phase must have created the
                // collections before this runs.
                foreach (var file in files)
                {
                    var request = new TalteRexComponentActionRequest()
                    {
                        Action = ProviderActionsExtension
                            .Provider(Actions.Get())
                            .Database()
                            .InsertCollectionInformation,
                        Data = new InsertCollectionInformationModel
                        {
                            CollectionDefinition =
                                _componentContext.Storage.ReadFileFromInstallation(file),
                        },
                    };

                    var result =
                        await componentContext.Actions.RunAction(
                            request,
                            null
                        );
                    // As in SCHEMA, the first failure ends the phase, and collection information
                    // already inserted stays in place.
                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodesExtensions.GetAPIResult(
                    SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED
                );
            }

            return SuccessCodesExtensions.GetAPIResult(
                SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED
            );

        }
        catch (Exception ex)
        {
            return ErrorCodesExtensions.GetAPIResult(
                ErrorCodes.Get().Generic().GENERIC,
                "Plugin call failed: " + ex.Message
            );

        }

    }

    /// <summary>
    /// This mirrors Install: PreUninstall does nothing, DATA deletes the collection information entries,
    /// and SCHEMA drops the collections. Any other phase reports COMPONENT_UNINSTALLED, and
    /// exceptions become GENERIC errors with the exception message.
    /// </summary>
    public override async Task<APIResult> UnInstall(
        OBROVIKUnInstallationPhase phase,
        IComponentContext componentContext
    )
    {
        try
        {
            // These are collection names, not file names, so they have no .json suffix. They are
            // listed in the reverse of the install order, so languages are handled first and
            // currencies last.
            var files = new List<string>
            {
                "OBROVIK_PROVIDER_INTERNATIONALIZATION_LANGUAGES",
                "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS",
                "OBROVIK_PROVIDER_INTERNATIONALIZATION_I18N",
                "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALES",
                "OBROVIK_PROVIDER_INTERNATIONALIZATION_CURRENCIES"

            };
            var _code = GetCode();
            if (phase == OBROVIKUnInstallationPhase.PreUninstall)
            {
                return SuccessCodesExtensions.GetAPIResult(
                    SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED
                );
            }
            ;
            if (phase == OBROVIKUnInstallationPhase.Data)
            {
                foreach (var file in files)
                {
                    // Each entry is identified by this component's code together with the
                    // collection name, for example the code with
                    // "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALES".
                    var request = new TalteRexComponentActionRequest()
                    {
                        Action = ProviderActionsExtension
                            .Provider(Actions.Get())
                            .Database()
                            .DeleteCollectionInformation,
                        Data = new DeleteCollectionInformationModel
                        {
                            Code = _code,
                            CollectionName = file,
                        },
                    };

                    var result =
                        await componentContext.Actions.RunAction(
                            request,
                            null
                        );
                    // The first failed deletion is returned at once, and entries later in the list
                    // are left untouched.
                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodesExtensions.GetAPIResult(
                    SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED
                );
            }
            else if (phase == OBROVIKUnInstallationPhase.Schema)
            {
                foreach (var file in files)
                {
                    // DeleteCollection takes only the collection name; the component code is not
                    // sent here.
                    var request = new TalteRexComponentActionRequest()
                    {
                        Action = ProviderActionsExtension
                            .Provider(Actions.Get())
                            .Database()
                            .DeleteCollection,
                        Data = new DeleteCollectionModel
                        {
                            Collection = file,
                        },
                    };

                    var result =
                        await componentContext.Actions.RunAction(
                            request,
                            null
                        );
                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodesExtensions.GetAPIResult(
                    SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED
                );
            }

            return SuccessCodesExtensions.GetAPIResult(
                SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED
            );
        }
        catch (Exception ex)
        {
            return ErrorCodesExtensions.GetAPIResult(
                ErrorCodes.Get().Generic().GENERIC,
                "Plugin call failed: " + ex.Message
            );

        }
    }

    /// <summary>
    /// A null component context fails construction at once, which keeps _componentContext non-null
    /// for every other method. The HTTP context accessor is stored without a check.
    /// </summary>
    public InternationalizationProvider(
        IComponentContext componentContext,
        IHttpContextAccessor httpContextAccessor
    )
    {
        _componentContext =
            componentContext
            ?? throw new InvalidOperationException(
                "ComponentContext must be provided via factory in InternationalizationProvider"
            );
        _contextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// Every plugin-backed request goes through here, so the choice of plugin and the error
    /// handling are the same for all of them.
    /// </summary>
    public async Task<APIResult> CallPlugin(
        Func<IInternationalizationProviderPlugin, Task<APIResult>> func
    )
    {
        try
        {
            // ✅ Get plugins
            var plugins = _componentContext
                .GetProviderPlugins()
                .OfType<IInternationalizationProviderPlugin>()
                .ToList();

            // Only plugins that implement IInternationalizationProviderPlugin are considered. The
            // one used is the configured default if it implements the interface; otherwise it is
            // the first matching plugin in the list.
            if (!plugins.Any())
            {
                return ErrorCodesExtensions.GetAPIResult(
                    ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND
                );
            }

            // ✅ Get selected plugin
            var selectedPlugin =
                _componentContext.GetProviderDefaultPlugin()
                    as IInternationalizationProviderPlugin ?? plugins.First();

            if (selectedPlugin == null)
            {
                return ErrorCodesExtensions.GetAPIResult(
                    ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND
                );
            }

            // ✅ Execute selected plugin
            return await func(selectedPlugin);
        }
        catch (Exception ex)
        {
            // Exceptions thrown by the plugin call are caught here as well. They are written to
            // the console and reported as PLUGIN_NOT_FOUND with "Plugin call failed", so a failure
            // inside the plugin looks the same to callers as a missing plugin.
            Console.WriteLine($"[Error] {ex}");
            return ErrorCodesExtensions.GetAPIResult(
                ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND,
                "Plugin call failed"
            );
        }
    }

    public async Task<APIResult> GetTranslationsByLocale(object obj)
    {
        // If deserialization gives null, the locale becomes an empty string and the plugin is
        // still called.
        var model = DeserializeSingleValue<GetTranslationsByLocaleRequest>(obj);
        var locale = model?.Locale ?? "";
        return await CallPlugin(async plugin =>
            await plugin.GetTranslationsByLocale(
                locale
         ));
    }

    public async Task<APIResult> GetTranslations(object obj)
    {
        var model = DeserializeSingleValue<GetTranslationsRequest>(obj);
        var filterText = model?.FilterText ?? "";
        // When the model or a field is missing, filter text is empty and page size and page are
        // both passed as -1; the plugin decides what -1 means.
        var pageSize = model?.PageSize ?? -1;
        var page = model?.Page ?? -1;

        return await CallPlugin(async plugin =>
            await plugin.GetTranslations(
                filterText, pageSize, page
            )
       );
    }

    /// <summary>
    /// This method takes no input and forwards the plugin's result unchanged.
    /// </summary>
    public async Task<APIResult> GetData()
    {

        return await CallPlugin(async plugin =>
            await plugin.GetData(
        )
        );
    }

    public async Task<APIResult> AddI18n(object obj)
    {
        var model = DeserializeSingleValue<AddI18nRequest>(obj);
        // Reading User assumes a current HttpContext; the user is read here, before the plugin is
        // chosen.
        var user = _contextAccessor.HttpContext.User;
        var label = model?.Label ?? "";
        // Guid.Empty is the id passed on when the GetUserId action fails or returns no data.
        var userId = Guid.Empty;

        var requestGetUserId = new TalteRexComponentActionRequest
        {
            Action = ProviderActionsExtension
                .Provider(Actions.Get())
                .Authentication()
                .GetUserId,
            Data = new GetUserIdModel { User = user }
        };

        var getResult = await _componentContext.Actions.RunAction(requestGetUserId);
        if (getResult.Success && getResult.Data != null)
        {
            // This unboxing cast requires GetUserId to return a boxed Guid. It runs outside
            // CallPlugin, so a different type throws to the caller instead of becoming an error
            // result.
            userId = (Guid)getResult.Data;
        }

        return await CallPlugin(async plugin =>
            await plugin.AddI18n(
                label, userId
         ));

    }

    public async Task<APIResult> AddUpdateTranslation(object obj)
    {
        // The deserialized model is passed to the plugin as it is, even when it is null; no
        // defaults are applied here.
        var requestData = DeserializeSingleValue<AddUpdateTranslationsRequest>(obj);
        var context = _contextAccessor.HttpContext;

        return await CallPlugin(async plugin =>
           await plugin.AddUpdateTranslation(requestData, context));

    }

    public async Task<APIResult> DeleteTranslations(object obj)
    {
        var model = DeserializeSingleValue<DeleteTranslationsRequest>(obj);
        // A missing id list becomes an empty list, while a missing I18nId stays null and is passed
        // on that way.
        var translationIds = model?.TranslationIds ?? new List<Guid>();
        var i18nId = model?.I18nId;
        var context = _contextAccessor.HttpContext;

        return await CallPlugin(async plugin =>
          await plugin.DeleteTranslations(translationIds, i18nId, context));
    }

    public async Task<APIResult> InsertLocale(object obj)
    {
        var model = DeserializeSingleValue<InsertLocaleRequest>(obj);
        // Data must be a Dictionary<string, object> or null. Null becomes an empty dictionary, but
        // any other type makes this cast throw before CallPlugin is reached.
        var data = (Dictionary<string, object>)model?.Data ?? new Dictionary<string, object>();
        var user = _contextAccessor.HttpContext.User;
        var userId = Guid.Empty;

        var requestGetUserId = new TalteRexComponentActionRequest
        {
            Action = ProviderActionsExtension
                .Provider(Actions.Get())
                .Authentication()
                .GetUserId,
            Data = new GetUserIdModel { User = user }
        };

        // This is the same user-id lookup as in AddI18n; when it fails, the locale is inserted
        // with Guid.Empty.
        var getResult = await _componentContext.Actions.RunAction(requestGetUserId);
        if (getResult.Success && getResult.Data != null)
        {
            userId = (Guid)getResult.Data;
        }

        return await CallPlugin(async plugin =>
            await plugin.InsertLocale(
                data, userId
         ));

    }

    public async Task<APIResult> UpdateLocale(object obj)
    {
        var requestData = DeserializeSingleValue<UpdateLocaleRequest>(obj);
        // A missing id is sent as Guid.Empty, so the plugin is called even when no record is
        // identified.
        var id = requestData?.Id ?? Guid.Empty;
        var data = (Dictionary<string, object>)requestData?.Data ?? new Dictionary<string, object>();
        var context = _contextAccessor.HttpContext;

        return await CallPlugin(async plugin =>
            await plugin.UpdateLocale(
                id, data, context));
    }

    public async Task<APIResult> DeleteLocale(object obj)
    {
        var deleteLocaleRequest = DeserializeSingleValue<DeleteLocaleRequest>(obj);
        // A missing model turns into a delete request for Guid.Empty rather than an early error.
        var id = deleteLocaleRequest?.Id ?? Guid.Empty;
        var context = _contextAccessor.HttpContext;

        return await CallPlugin(async plugin =>
            await plugin.DeleteLocale(id, context));
    }



    public async Task<APIResult> InsertCurrency(object obj)
    {
        var model = DeserializeSingleValue<InsertCurrencyRequest>(obj);
        // This uses the same Dictionary cast and empty-dictionary fallback as InsertLocale.
        var data = (Dictionary<string, object>)model?.Data ?? new Dictionary<string, object>();
        var user = _contextAccessor.HttpContext.User;
        var userId = Guid.Empty;

        var requestGetUserId = new TalteRexComponentActionRequest
        {
            Action = ProviderActionsExtension
                .Provider(Actions.Get())
                .Authentication()
                .GetUserId,
            Data = new GetUserIdModel { User = user }
        };

        // When GetUserId fails, the currency is inserted with Guid.Empty as the user id.
        var getResult = await _componentContext.Actions.RunAction(requestGetUserId);
        if (getResult.Success && getResult.Data != null)
        {
            userId = (Guid)getResult.Data;
        }

        return await CallPlugin(async plugin =>
            await plugin.InsertCurrency(
                data, userId
        ));

    }

    public async Task<APIResult> UpdateCurrency(object obj)
    {
        var requestData = DeserializeSingleValue<UpdateCurrencyRequest>(obj);
        // When the model is missing, this falls back to Guid.Empty and an empty dictionary, and
        // the request context is passed with them.
        var id = requestData?.Id ?? Guid.Empty;
        var data = (Dictionary<string, object>)requestData?.Data ?? new Dictionary<string, object>();
        var context = _contextAccessor.HttpContext;

        return await CallPlugin(async plugin =>
            await plugin.UpdateCurrency(
                id, data, context));
    }

    public async Task<APIResult> DeleteCurrency(object obj)
    {
        var deleteCurrencyRequest = DeserializeSingleValue<DeleteCurrencyRequest>(obj);
        // A missing model sends Guid.Empty as the id to the plugin.
        var id = deleteCurrencyRequest?.Id ?? Guid.Empty;
        var context = _contextAccessor.HttpContext;

        return await CallPlugin(async plugin =>
            await plugin.DeleteCurrency(id, context));
    }


    public async Task<APIResult> InsertLanguage(object obj)
    {
        var model = DeserializeSingleValue<InsertLanguageRequest>(obj);
        // The language data is cast the same way as locale and currency data, with an empty
        // dictionary when it is missing.
        var data = (Dictionary<string, object>)model?.Data ?? new Dictionary<string, object>();
        var user = _contextAccessor.HttpContext.User;
        var userId = Guid.Empty;

        var requestGetUserId = new TalteRexComponentActionRequest
        {
            Action = ProviderActionsExtension
                .Provider(Actions.Get())
                .Authentication()
                .GetUserId,
            Data = new GetUserIdModel { User = user }
        };

        // A failed GetUserId lookup leaves the user id as Guid.Empty, and the insert still goes
        // ahead.
        var getResult = await _componentContext.Actions.RunAction(requestGetUserId);
        if (getResult.Success && getResult.Data != null)
        {
            userId = (Guid)getResult.Data;
        }

        return await CallPlugin(async plugin =>
            await plugin.InsertLanguage(
                data, userId
         ));

    }

    public async Task<APIResult> UpdateLanguage(object obj)
    {
        // Missing fields default to Guid.Empty and an empty dictionary before the plugin is
        // called.
        var requestData = DeserializeSingleValue<UpdateLangugaeRequest>(obj);
        var id = requestData?.Id ?? Guid.Empty;
        var data = (Dictionary<string, object>)requestData?.Data ?? new Dictionary<string, object>();
        var context = _contextAccessor.HttpContext;

        return await CallPlugin(async plugin =>
            await plugin.UpdateLanguage(
                id, data, context));
    }

    public async Task<APIResult> DeleteLanguage(object obj)
    {
        var deleteLanguageRequest = DeserializeSingleValue<DeleteLanguageRequest>(obj);
        var context = _contextAccessor.HttpContext;
        // Here the context is read before the id; the order has no effect, and a missing model
        // still sends Guid.Empty.
        var id = deleteLanguageRequest?.Id ?? Guid.Empty;

        return await CallPlugin(async plugin =>
            await plugin.DeleteLanguage(id, context));
    }

    public async Task<APIResult> GetUserLocale(object obj)
    {
        // A missing locale becomes an empty string, and the call is still forwarded to the
        // selected plugin.
        var model = DeserializeSingleValue<GetUserLocaleModel>(obj);
        var locale = model?.Locale ?? "";
        return await CallPlugin(async plugin =>
            await plugin.GetUserLocale(
                locale
        ));
    }
}
