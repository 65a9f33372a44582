/*
 * Forwards OAuth2 and OpenID requests to a pluggable OAuth2 implementation, and sets up the
 * storage that implementation uses. Each request method deserializes its object argument when it
 * has one, then goes through CallPlugin. CallPlugin picks the configured default plugin, or else
 * the first registered OAuth2 plugin, and turns exceptions into APIResult errors. The caller
 * drives Install and UnInstall in phases. Installing creates three collections from definition
 * files, records collection information for them and seeds the static OAuth2InstallData records.
 * Uninstalling removes that collection information before dropping the collections.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.OAuth2;
using TalteRex.Provider.OAuth2.Extensions;
namespace TalteRex.Provider.OAuth2;

/// <summary>
/// Combines the generic provider lifecycle (load, configure, install, uninstall) with the OAuth2
/// request surface. Apart from the Status it sets in Load, its only instance state is the component
/// context handed to the constructor.
/// </summary>
public class OAuth2Provider : TalteRexProviderBase, IOAuth2Provider
{
    /// <summary>
    /// Set once in the constructor and never null afterwards. It is used for plugin lookup, for
    /// reading and writing this provider's configuration, and for reading installation definition
    /// files.
    /// </summary>
    private readonly IComponentContext _componentContext;
    /// <summary>
    /// Always reports true; nothing in this class reads it.
    /// </summary>
    public override bool IsRequired { get => true; }
    /// <summary>
    /// This code does two jobs. SaveConfiguration uses it as the configuration section under which
    /// the default plugin is stored, and data uninstallation uses it as the owner code when
    /// deleting collection information, so changing it separates the provider from data it saved
    /// earlier.
    /// </summary>
    public override string GetCode() => "OBROVIK_PROVIDER_OAUTH2";
    /// <summary>
    /// Loading succeeds only when the context reports at least one provider plugin; otherwise
    /// Status carries the not-loaded error. No exception is raised either way.
    /// </summary>
    public override void Load()
    {
        bool success = true;
        var plugins = _componentContext.GetProviderPlugins();

        // Any plugin counts here, not only OAuth2 ones, so Load can succeed even when CallPlugin
        // later finds no OAuth2 plugin.
        if (!plugins.Any())
        {
            success = false;
        }

        // Status is the only result of Load; callers must read it afterwards, because the method
        // returns nothing.
        Status = success
            ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult()
            : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
    }
    /// <summary>
    /// Stores which plugin CallPlugin should prefer. Only the default-plugin key is read from the
    /// dictionary, and any other entries are ignored.
    /// </summary>
    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        // A null dictionary is handled like an empty one, so the fallback below picks the first
        // plugin instead of throwing on the lookup.
        if (configs == null)
        {
            configs = new Dictionary<string, object>();
        }

        var key = OBROVIKConfiguration.Get().Provider().OAuth2().OAuth2ProviderDefaultPlugin;
        // A missing key or a null value gives null here, and any other value is turned into its
        // string form, so a non-string value is stored as whatever ToString returns.
        var defaultPluginCode = configs.GetValueOrDefault(key)?.ToString();
        // A blank or missing code falls back to the first plugin's code. For example, with no
        // entry and plugins A then B, the stored default is A's code. With no plugins at all,
        // First throws, and nothing here catches it.
        _componentContext.SetConfig(GetCode(), key, string.IsNullOrWhiteSpace(defaultPluginCode)
            ? _componentContext.GetProviderPlugins().First().GetCode()
            : defaultPluginCode
        );

        // Returned once SetConfig comes back. The stored plugin code is not checked against the
        // registered plugins.
        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }
    /// <summary>
    /// Handles one installation phase per call, and it is the caller that must run the phases in
    /// order. A failed action result is returned unchanged, and an exception becomes a generic
    /// error carrying the exception message.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
    {
        try
        {


            // The order of these files sets the order in which collections are created and
            // registered. The same list is used in both the schema phase and the data phase.
            var definitionFilesName = new List<string>
            {
                "OBROVIK_PROVIDER_OAUTH2_CLIENTS.json",
                "OBROVIK_PROVIDER_OAUTH2_SCOPES.json",
                "OBROVIK_PROVIDER_OAUTH2_FORMS.json",
            };

            string code = GetCode();
            // Nothing needs preparing before the schema exists, so this phase only acknowledges
            // the call.
            if (phase == OBROVIKInstallationPhase.PreInstallation)
            {
                return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
            }

            if (phase == OBROVIKInstallationPhase.SchemaInstallation)
            {
                // Each definition file is read through the stored context, but the
                // create-collection action runs through the context passed to this call.
                foreach (var fileName in definitionFilesName)
                {
                    var request = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                        Data = new CreateCollectionUsingDefinitionFileObjectModel
                        {
                            CollectionDefinition = _componentContext.ReadFileFromInstallation(fileName)
                        }
                    };

                    var result = await componentContext.RunAction(request);

                    // Processing stops at the first failure. Collections created earlier in the
                    // loop remain, because nothing here removes them.
                    if (!result.Success)
                    {
                        return result;
                    }
                }
                return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
            }

            // This phase assumes the schema phase has already created the collections named in the
            // definition files. It first records collection information from the same files, then
            // inserts the seed records.
            if (phase == OBROVIKInstallationPhase.DataInstallation)
            {
                foreach (var fileName in definitionFilesName)
                {
                    var request = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                        Data = new InsertCollectionInformationModel
                        {
                            CollectionDefinition = _componentContext.ReadFileFromInstallation(fileName)
                        }
                    };

                    var result = await componentContext.RunAction(request);

                    if (!result.Success)
                    {
                        return result;
                    }
                }

                // Guid.Empty is the fallback when no user is given, when the user has no Id key,
                // or when the Id is null or cannot be parsed. A Guid value is used as it is, and a
                // string in GUID format is parsed, so "Id" mapped to a GUID string gives that
                // GUID.
                Guid userId = Guid.Empty;
                if (user != null && user.TryGetValue("Id", out var idValue) && idValue != null)
                {
                    if (idValue is Guid guidValue) userId = guidValue;
                    else if (Guid.TryParse(idValue.ToString(), out var parsed)) userId = parsed;
                }

                // Each tuple becomes one bulk insert into the named collection, and every record
                // is tagged with the same user id. The tuples are processed in list order, so
                // scopes are inserted before settings and forms.
                foreach ((string collectionName, List<Dictionary<string, object>> records) in OAuth2InstallData)
                {
                    var request = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().InsertMultipleRecords,
                        Data = new InsertMutipleRecordsModel
                        {
                            Collection = collectionName,
                            Data = records,
                            UserId = userId
                        }
                    };

                    var result = await componentContext.RunAction(request);

                    // As in the other loops, the first failed insert ends the phase. Collections
                    // filled earlier keep their rows.
                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
            }

            // Any phase not handled above, such as a post-installation phase, is treated as a
            // no-op success.
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception e)
        {
            // Exceptions from reading files or running actions are reported through the generic
            // error code, with the exception message appended to the prefix.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {e.Message}");
        }
    }

    /// <summary>
    /// This mirrors Install but runs in reverse: collection information is removed in the data
    /// phase, before the collections themselves are dropped in the schema phase. Failures are
    /// returned as they arrive, and exceptions become generic errors.
    /// </summary>
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {


            // These names match the definition file names without the .json extension. The seeded
            // settings collection is not in this list, so its rows are not touched here.
            var collections = new List<string>
            {
                "OBROVIK_PROVIDER_OAUTH2_CLIENTS",
                "OBROVIK_PROVIDER_OAUTH2_SCOPES",
                "OBROVIK_PROVIDER_OAUTH2_FORMS",
            };

            // The provider code scopes the collection-information deletes below to this provider.
            string code = GetCode();

            // Nothing needs preparing before removal, so this phase only acknowledges the call.
            if (phase == OBROVIKUnInstallationPhase.PreUnInstallation)
            {
                return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
            }

            // The information is deleted one collection at a time, and a failure stops the loop,
            // leaving the remaining collections' information in place.
            if (phase == OBROVIKUnInstallationPhase.DataUnInstallation)
            {
                foreach (var collection in collections)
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

                    var result = await componentContext.RunAction(request);

                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
            }

            // The collections are dropped in list order, and the loop stops at the first failed
            // drop.
            if (phase == OBROVIKUnInstallationPhase.SchemaUnInstallation)
            {
                foreach (var collection in collections)
                {
                    var request = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().DeleteCollection,
                        Data = new DeleteCollectionModel
                        {
                            Collection = collection
                        }
                    };


                    var result = await componentContext.RunAction(request);

                    if (!result.Success)
                    {
                        return result;
                    }
                }
                return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
            }

            // Any other phase counts as a no-op success.
            return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {e.Message}");
        }
    }
    /// <summary>
    /// A null context fails construction at once, so every other member can use _componentContext
    /// without checking it.
    /// </summary>
    public OAuth2Provider(IComponentContext componentContext)
    {
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in OAuth2Provider");
    }
    /// <summary>
    /// Resolves the plugin and runs the given operation on it. The plugin list is filtered to
    /// OAuth2 plugins. An empty list returns PLUGIN_NOT_FOUND, and so does an exception from the
    /// lookup or from the operation itself, with the exception message added.
    /// </summary>
    public async Task<APIResult> CallPlugin(Func<IOAuth2ProviderPlugin, Task<APIResult>> func)
    {
        try
        {
            var plugins = _componentContext.GetProviderPlugins().OfType<IOAuth2ProviderPlugin>().ToList();

            if (!plugins.Any())
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();

            // The as-cast gives null when no default is configured or when the default is not an
            // OAuth2 plugin. Either way, selection falls back to the first OAuth2 plugin found.
            var defaultPlugin = _componentContext.GetProviderDefaultPlugin() as IOAuth2ProviderPlugin;
            var plugin = defaultPlugin ?? plugins.FirstOrDefault();

            // This second check returns PLUGIN_NOT_FOUND whenever the selection above ends up
            // null.
            if (plugin == null)
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();

            // The plugin's own APIResult is returned as it is, so success and error codes from the
            // plugin reach the caller unchanged.
            return await func(plugin);
        }
        catch (Exception e)
        {
            return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult($"Plugin call failed: {e.Message}");
        }
    }
    /// <summary>
    /// This call needs no input; the plugin builds the whole discovery result.
    /// </summary>
    public async Task<APIResult> GetOpenIdConfiguration()
    {
        return await CallPlugin(async (plugin) =>
        {
            return await plugin.GetOpenIdConfiguration();
        });
    }
    /// <summary>
    /// The plugin answers this synchronously, so its result is wrapped in a completed task to fit
    /// the delegate CallPlugin expects.
    /// </summary>
    public async Task<APIResult> GetSupportedClaims()
    {
        return await CallPlugin(plugin =>
        {
            return Task.FromResult(plugin.GetSupportedClaims());
        });
    }
    /// <summary>
    /// Authorize, Login, SignUp, Consent, Authenticate and ParamsValidation all share this pattern.
    /// The argument is deserialized into an authorization model, and a missing model or request is
    /// replaced by a new default request, so the plugin never receives null.
    /// </summary>
    public async Task<APIResult> Authorize(object obj)
    {
        // Deserialization runs before CallPlugin and outside its try block, so an exception here
        // reaches the caller instead of becoming an APIResult.
        var requestData = ActionHelper.DeserializeSingleValue<OAuth2AuthorizationModel>(obj);
        return await CallPlugin(async (plugin) =>
        {
            return await plugin.Authorize(requestData?.Request ?? new());
        });
    }
    /// <summary>
    /// The token endpoint uses its own token model, and a missing request is again replaced by a
    /// new default one.
    /// </summary>
    public async Task<APIResult> Token(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<OAuth2TokenModel>(obj);
        return await CallPlugin(async (plugin) =>
        {
            return await plugin.Token(requestData?.Request ?? new());
        });
    }
    public async Task<APIResult> Login(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<OAuth2AuthorizationModel>(obj);
        return await CallPlugin(async (plugin) =>
        {
            return await plugin.Login(requestData?.Request ?? new());
        });
    }
    public async Task<APIResult> SignUp(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<OAuth2AuthorizationModel>(obj);
        return await CallPlugin(async (plugin) =>
        {
            return await plugin.SignUp(requestData?.Request ?? new());
        });
    }
    public async Task<APIResult> Consent(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<OAuth2AuthorizationModel>(obj);
        return await CallPlugin(async (plugin) =>
        {
            return await plugin.Consent(requestData?.Request ?? new());
        });
    }
    public async Task<APIResult> Authenticate(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<OAuth2AuthorizationModel>(obj);
        return await CallPlugin(async (plugin) =>
        {
            return await plugin.Authenticate(requestData?.Request ?? new());
        });
    }
    /// <summary>
    /// GetUserInfo and Logout take no input; the plugin must get whatever user or session context
    /// it needs from outside this call.
    /// </summary>
    public async Task<APIResult> GetUserInfo()
    {
        return await CallPlugin(async (plugin) =>
        {
            return await plugin.GetUserInfo();
        });
    }
    public async Task<APIResult> Logout()
    {
        return await CallPlugin(async (plugin) =>
        {
            return await plugin.Logout();
        });
    }
    /// <summary>
    /// A missing scope request becomes an empty string, so the plugin always receives a non-null
    /// scope list to resolve.
    /// </summary>
    public async Task<APIResult> GetUserScopes(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<OAuth2ScopeRequestModel>(obj);
        return await CallPlugin(async (plugin) =>
        {
            return await plugin.GetUserScopes(requestData?.RequestedScopes ?? "");
        });
    }
    public async Task<APIResult> ParamsValidation(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<OAuth2AuthorizationModel>(obj);
        return await CallPlugin(async (plugin) =>
        {
            return await plugin.ParamsValidation(requestData?.Request ?? new());
        });
    }
    /// <summary>
    /// A missing token becomes an empty string and is passed on. Judging it valid or invalid is
    /// left to the plugin.
    /// </summary>
    public async Task<APIResult> VerifyJWTToken(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<OAuth2VerifyJWTTokenRequestModel>(obj);
        return await CallPlugin(async (plugin) =>
        {
            return await plugin.VerifyJWTToken(requestData?.Token ?? "");
        });
    }
    /// <summary>
    /// Seed rows inserted during the data phase, grouped by target collection. There are five
    /// scopes, two settings keys with empty values, and three HTML page templates: login, signup
    /// and consent. The ${...} markers in the templates sit inside plain HTML and ordinary quoted
    /// script strings, so the browser does not expand them and they appear as written unless
    /// replaced before the page is served. The login and signup pages post to /core/RunAction and,
    /// on success, go to the Authorize address with the current query string. The consent page
    /// sends Allow to Authenticate, and sends Cancel to redirect_uri with error=access_denied.
    /// </summary>
    public static readonly List<(string CollectionName, List<Dictionary<string, object>> Records)> OAuth2InstallData = new()
    {
        (
            "OBROVIK_PROVIDER_OAUTH2_SCOPES",
            new List<Dictionary<string, object>>
            {
                new()
                {
                    { "Name", "OpenID" },
                    { "Title", "OpenID" },
                    { "Description", "OpenID" },
                    { "Icon", "fa-circle" }
                },
                new()
                {
                    { "Name", "Profile" },
                    { "Title", "View and edit your Profile Data" },
                    { "Description", "View and edit your Profile Data" },
                    { "Icon", "fa-circle" }
                },
                new()
                {
                    { "Name", "Email" },
                    { "Title", "View your email address" },
                    { "Description", "View your email address" },
                    { "Icon", "fa-circle" }
                },
                new()
                {
                    { "Name", "Phone"},
                    { "Title", "View and edit your phone" },
                    { "Description", "View and edit your phone" },
                    { "Icon", "fa-circle" }
                },
                new()
                {
                    { "Name", "Address" },
                    { "Title", "View and edit your address" },
                    { "Description", "View and edit your address" },
                    { "Icon", "fa-circle" }
                }
            }
        ),

        (
            "OBROVIK_PROVIDER_DATABASE_SETTINGS",
            new List<Dictionary<string, object>>
            {
                new()
                {
                    { "Key", "OBROVIK_PROVIDER_OAUTH2_DISPLAY_NAME" },
                    { "Value", "" },
                },
                new()
                {
                    { "Key", "OBROVIK_PROVIDER_OAUTH2_LOGO" },
                    { "Value", "" },
                }
            }
        ),

        (
            "OBROVIK_PROVIDER_OAUTH2_FORMS",
            new List<Dictionary<string, object>>
            {
                new()
                {
                    { "Name", "OAuth2LoginForm" },
                    { "Description", "OAuth2LoginForm" },
                    { "Content", @"<!doctypehtml><html lang=en><meta charset=UTF-8><meta content='width=device-width,initial-scale=1'name=viewport><title>Document</title><link href='https://fonts.googleapis.com/css?family=Roboto:300,400,500,700&display=swap'rel=stylesheet><script crossorigin=anonymous integrity='sha512-aoTNnqZcT8B4AmeCFmiSnDlc4Nj/KPaZyB5G7JnOnUEkdNpCZs1LCankiYi01sLTyWy+m2P+W4XM+BuQ3Q4/Dg=='referrerpolicy=no-referrer src=https://cdnjs.cloudflare.com/ajax/libs/axios/1.5.0/axios.min.js></script><style>*{box-sizing:border-box}body{margin:0;font-family:Roboto;background:linear-gradient(135deg,#f6f0fb,#efe7f8);min-height:100vh;display:flex;align-items:center;justify-content:center;padding:20px;color:#202124}.loginform{width:420px;background:#fff;border:none;border-radius:18px;box-shadow:0 10px 35px rgba(0,0,0,.08);overflow:hidden;animation:fadeIn .3s ease}.formheader{padding:22px 28px;background:linear-gradient(135deg,#9b4dca,#702c9a);display:flex;align-items:center;color:#fff}.formheader img{width:42px;height:42px;border-radius:10px;background:#fff;padding:4px}.formheader span{margin-left:14px;font-size:20px;font-weight:500}.formbody{padding:30px}.formbody h1{margin:0;font-size:30px;font-weight:500;color:#202124}.formbody h4{margin:10px 0 30px;font-size:15px;font-weight:400;color:#5f6368;line-height:1.5}.formfield{display:flex;flex-direction:column;margin-bottom:20px}.formfield label{font-size:14px;font-weight:500;margin-bottom:8px;color:#444}.formfield input{height:50px;padding:0 16px;border:1px solid #ddd;border-radius:12px;font-size:15px;background:#fafafa;transition:.2s;font-family:Roboto}.formfield input:hover{border-color:#bbb;background:#fff}.formfield input:focus{border-color:#9b4dca!important;background:#fff;box-shadow:0 0 0 4px rgba(155,77,202,.12);outline:0}.formactions{display:flex;justify-content:space-between;align-items:center;margin-top:26px}.btn{border:none;cursor:pointer;font-family:Roboto;font-weight:500;font-size:14px;height:46px;padding:0 24px;border-radius:12px;transition:.2s}.btn-light{background:0 0;color:#9b4dca}.btn-light:hover{background:#f5ebfc}.btn-primary{background:linear-gradient(135deg,#9b4dca,#702c9a);color:#fff;box-shadow:0 4px 12px rgba(112,44,154,.25)}.btn-primary:hover{transform:translateY(-1px);box-shadow:0 6px 18px rgba(112,44,154,.35)}h5{margin:0;font-size:13px;font-weight:400;line-height:1.6;color:#70757a}#error{display:block;padding:0 30px 25px;font-size:14px;font-weight:500}@keyframes fadeIn{from{opacity:0;transform:translateY(10px)}to{opacity:1;transform:translateY(0)}}@media(max-width:480px){.loginform{width:100%}.formbody{padding:24px}.formheader{padding:18px 22px}}</style><form action=javascript:login() class=loginform id=loginform method=post name=loginform><div class=formheader><img alt='${AppName}' src='${AppLogo}'><span>Login with ${AppName}</span></div><div class=formbody><h1>Welcome Back</h1><h4>Login to continue to <b>${ClientName}</b></h4><div class=formfield><label for=email>Email Address</label><input name=email placeholder='Enter your email' required type=email></div><div class=formfield><label for=password>Password</label><input name=password placeholder='Enter your password' required type=password></div><div style=margin-top:10px><h5>By continuing, ${AppName} will share your name, email address, language preference, and profile picture with ${ClientName}.</h5></div><div class=formactions><button class='btn btn-light'type=button id='signupButton'>Create account</button><button class='btn btn-primary'type=submit>Login</button></div></div><span id=error></span></form><script>const searchParams=new URLSearchParams(window.location.search);var signupUrl=new URL('${host}/OAuth2/signup');if(searchParams!=null){for(const param of searchParams){signupUrl.searchParams.append(param[0],param[1]);}}document.getElementById('signupButton').onclick=function(){location.href=signupUrl;};const login=async()=>{try{var error=document.getElementById('error');const searchParams=new URLSearchParams(window.location.search);var authorizeUrl=new URL('${host}/OAuth2/Authorize');if(searchParams!=null){for(const param of searchParams){authorizeUrl.searchParams.append(param[0],param[1]);}}const requestBody={Action:'OBROVIK_PROVIDER_AUTHENTICATION_LOGIN',Data:{Email:window.loginform.email.value,Password:window.loginform.password.value}};const response=await axios.post('/core/RunAction',requestBody,{withCredentials:true});if(response!=null&&response.data!=null){if(response.data.Success){error.textContent='';window.location.href=authorizeUrl;}else{error.textContent='✱ '+response.data.Message;error.style.color='#d93025';}}}catch(errors){error.textContent='✱ Login failed. Please try again.';error.style.color='#d93025';}};</script>" },
                },
                new()
                {
                    { "Name", "OAuth2SignupForm" },
                    { "Description", "OAuth2SignupForm" },
                    { "Content", @"<!doctypehtml><html lang=en><meta charset=UTF-8><meta content='width=device-width,initial-scale=1'name=viewport><title>Signup</title><link href='https://fonts.googleapis.com/css?family=Roboto:300,400,500,700&display=swap'rel=stylesheet><script crossorigin=anonymous integrity='sha512-aoTNnqZcT8B4AmeCFmiSnDlc4Nj/KPaZyB5G7JnOnUEkdNpCZs1LCankiYi01sLTyWy+m2P+W4XM+BuQ3Q4/Dg=='referrerpolicy=no-referrer src=https://cdnjs.cloudflare.com/ajax/libs/axios/1.5.0/axios.min.js></script><style>*{box-sizing:border-box}body{margin:0;font-family:Roboto;background:linear-gradient(135deg,#f6f0fb,#efe7f8);min-height:100vh;display:flex;align-items:center;justify-content:center;padding:20px;color:#202124}.signupform{width:420px;background:#fff;border:none;border-radius:18px;box-shadow:0 10px 35px rgba(0,0,0,.08);overflow:hidden;animation:.3s fadeIn ease}.formheader{padding:22px 28px;background:linear-gradient(135deg,#9b4dca,#702c9a);display:flex;align-items:center;color:#fff}.formheader img{width:42px;height:42px;border-radius:10px;background:#fff;padding:4px}.formheader span{margin-left:14px;font-size:20px;font-weight:500}.formbody{padding:30px}.formbody h1{margin:0;font-size:30px;font-weight:500;color:#202124}.formbody h4{margin:10px 0 30px;font-size:15px;font-weight:400;color:#5f6368;line-height:1.5}.formfield{display:flex;flex-direction:column;margin-bottom:20px}.formfield label{font-size:14px;font-weight:500;margin-bottom:8px;color:#444}.formfield input{height:50px;padding:0 16px;border:1px solid #ddd;border-radius:12px;font-size:15px;background:#fafafa}.formfield input:hover{border-color:#bbb;background:#fff}.formfield input:focus{border-color:#9b4dca!important;box-shadow:0 0 0 4px rgba(155,77,202,.12);outline:0}.formactions{display:flex;justify-content:space-between;align-items:center;margin-top:26px}.btn{border:none;cursor:pointer;font-family:Roboto;font-weight:500;font-size:14px;height:46px;padding:0 24px;border-radius:12px}.btn-light{background:0 0;color:#9b4dca}.btn-light:hover{background:#f5ebfc}.btn-primary{background:linear-gradient(135deg,#9b4dca,#702c9a);color:#fff;box-shadow:0 4px 12px rgba(112,44,154,.25)}.btn-primary:hover{transform:translateY(-1px);box-shadow:0 6px 18px rgba(112,44,154,.35)}#error{display:block;padding:0 30px 25px;font-size:14px;color:#d93025}@keyframes fadeIn{from{opacity:0;transform:translateY(10px)}to{opacity:1;transform:translateY(0)}}@media(max-width:480px){.signupform{width:100%}.formbody{padding:24px}.formheader{padding:18px 22px}}</style><form class=signupform id=signupform name=signupform><div class=formheader><img src='${AppLogo}' alt='${AppName}'><span>Create ${AppName} account</span></div><div class=formbody><h1>Create account</h1><h4>Sign up to continue to <b>${ClientName}</b></h4><div class=formfield><label>Username</label><input name=username required></div><div class=formfield><label>Full Name</label><input name=name required></div><div class=formfield><label>Email</label><input name=email type=email required></div><div class=formfield><label>Password</label><input name=password type=password required></div><div class=formactions><button class=btn btn-light type=button id=loginButton>Login</button><button class=btn btn-primary type=button onclick=signup()>Create account</button></div></div><span id=error></span></form><script>const s=new URLSearchParams(location.search);var l=new URL('${host}/OAuth2/login');if(s){for(const p of s){l.searchParams.append(p[0],p[1]);}}document.getElementById('loginButton').onclick=()=>location.href=l;const signup=async()=>{try{var e=document.getElementById('error');var f=document.getElementById('signupform');var u=new URL('${host}/OAuth2/Authorize');if(s){for(const p of s){u.searchParams.append(p[0],p[1]);}}const r=await axios.post('/core/RunAction',{Action:'OBROVIK_PROVIDER_AUTHENTICATION_SIGNUP',Data:{Email:signupform.email.value,Fullname:signupform.name.value,Username:signupform.username.value,Password:signupform.password.value}},{withCredentials:true});if(r?.data?.Success){e.textContent='';location.href=u}else{e.textContent='✱ '+r.data.Message;e.style.color='#d93025';f.style.height='580px'}}catch(x){document.getElementById('error').textContent='✱ Signup failed';document.getElementById('error').style.color='#d93025'}}</script></html>" },
                },
                new()
                {
                    { "Name", "OAuth2ConsentForm" },
                    { "Description", "OAuth2ConsentForm" },
                    { "Content", @"<!doctypehtml><html lang=en><meta charset=UTF-8><meta content='width=device-width,initial-scale=1'name=viewport><title>Consent</title><link href='https://fonts.googleapis.com/css?family=Roboto:300,400,500,700&display=swap'rel=stylesheet><link href=https://cdnjs.cloudflare.com/ajax/libs/font-awesome/4.7.0/css/font-awesome.min.css rel=stylesheet><style>*{box-sizing:border-box}body{margin:0;font-family:Roboto;background:linear-gradient(135deg,#f6f0fb,#efe7f8);min-height:100vh;display:flex;align-items:center;justify-content:center;padding:20px;color:#202124}.consentform{width:420px;background:#fff;border:none;border-radius:18px;box-shadow:0 10px 35px rgba(0,0,0,.08);overflow:hidden;animation:fadeIn .3s ease}.formheader{padding:22px 28px;background:linear-gradient(135deg,#9b4dca,#702c9a);display:flex;align-items:center;color:#fff}.formheader img{width:42px;height:42px;border-radius:10px;background:#fff;padding:4px}.formheader span{margin-left:14px;font-size:20px;font-weight:500}.formbody{padding:30px}.formbody h1{margin:0;font-size:30px;font-weight:500;color:#202124}.formbody h4{margin:10px 0 24px;font-size:15px;font-weight:400;color:#5f6368;line-height:1.5}.email-card{display:flex;align-items:center;background:#faf5fc;border:1px solid #eee;border-radius:14px;padding:14px 16px;margin-bottom:22px}.email-icon{width:38px;height:38px;border-radius:50%;background:linear-gradient(135deg,#9b4dca,#702c9a);display:flex;align-items:center;justify-content:center;color:#fff;font-weight:700;font-size:15px}.email-text{margin-left:12px;font-size:15px;font-weight:500;color:#202124;word-break:break-word}.info-box{display:flex;align-items:flex-start;background:#fafafa;border:1px solid #eee;border-radius:14px;padding:16px;margin-bottom:22px}.info-box i{font-size:18px;color:#9b4dca;margin-top:2px}.info-box div{margin-left:12px;font-size:14px;line-height:1.6;color:#5f6368}.section-title{font-size:15px;font-weight:500;color:#202124;margin-bottom:10px;margin-top:18px}.section-text{font-size:14px;line-height:1.7;color:#70757a}.formactions{display:flex;justify-content:space-between;align-items:center;margin-top:28px}.btn{border:none;cursor:pointer;font-family:Roboto;font-weight:500;font-size:14px;height:46px;padding:0 24px;border-radius:12px;transition:.2s;min-width:150px}.btn-light{background:0 0;color:#9b4dca}.btn-light:hover{background:#f5ebfc}.btn-primary{background:linear-gradient(135deg,#9b4dca,#702c9a);color:#fff;box-shadow:0 4px 12px rgba(112,44,154,.25)}.btn-primary:hover{transform:translateY(-1px);box-shadow:0 6px 18px rgba(112,44,154,.35)}#error{display:block;padding:0 30px 25px;font-size:14px;font-weight:500;color:#d93025}@keyframes fadeIn{from{opacity:0;transform:translateY(10px)}to{opacity:1;transform:translateY(0)}}@media(max-width:480px){.consentform{width:100%}.formbody{padding:24px}.formheader{padding:18px 22px}.formactions{flex-direction:column;gap:12px}.btn{width:100%}}</style><form class=consentform id=consentform name=consentform><div class=formheader><img alt='${AppName}' src='${AppLogo}'><span>Login with ${AppName}</span></div><div class=formbody><h1>${ClientName}</h1><h4>wants to access your <b>${AppName}</b> account</h4><div class=email-card><div class=email-icon>${EmailFirstLetter}</div><div class=email-text>${Email}</div></div><div class=info-box><i class='fa fa-info-circle'></i><div>${ClientDescription}</div></div><div class=section-title>Allowed Permissions</div>${allowedScopes}<div class=section-title>Restricted Permissions</div>${rejectedScopes}<div class=section-title>Security Notice</div><div class=section-text>Only continue if you trust <b>${ClientName}</b>. This application may access your account information based on the permissions above.</div><div class=section-text style=margin-top:10px>Review the privacy policy and terms of service before allowing access.</div><div class=formactions><button class='btn btn-light'onclick=cancel() type=button>Cancel</button><button class='btn btn-primary'id=allowButton type=button>Allow Access</button></div></div><span id=error></span></form><script>const searchParams=new URLSearchParams(window.location.search);var url=new URL('${host}/OAuth2/Authenticate');if(searchParams!=null){for(const param of searchParams){url.searchParams.append(param[0],param[1]);}}document.getElementById('allowButton').onclick=function(){location.href=url;};const cancel=()=>{const searchParams=new URLSearchParams(window.location.search);window.location.href=searchParams.get('redirect_uri')+'?error=access_denied';};</script>" },
                }
            }
        )
    };
}
