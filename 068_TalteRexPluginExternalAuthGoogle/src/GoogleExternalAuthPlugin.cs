/*
 * Google sign-in provider for the TalteRex plugin host. It checks and stores the client ID,
 * secret, redirect URI and default signup role in the component context's config store, and builds
 * Google's consent URL from them. It turns a returned code or ID token into a linked, signed-in or
 * newly signed-up user. Login builds the URL from stored config, and Link adds a link intent to it
 * as the state. Authenticate exchanges the code at Google's token endpoint, validates the ID token
 * against the client ID, then runs the LinkExternalIdentity, LoginSSO or Signup host action.
 * Google addresses are routed through GoogleUrl, so an environment base URL can redirect that
 * traffic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google;
using Google.Apis.Auth;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;

using TalteRex.Abstractions.Providers.External.Auth;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using static TalteRex.Plugin.External.Auth.Google.Extensions.GoogleExternalAuthPluginErrorCodeExtension;
using static TalteRex.Plugin.External.Auth.Google.Extensions.GoogleExternalAuthPluginOBROVIKConfigurationExtension;
using static TalteRex.Plugin.External.Auth.Google.Extensions.GoogleExternalAuthPluginSuccessCodeExtension;

namespace TalteRex.Plugin.External.Auth.Google;
public class GoogleExternalAuthPlugin : TalteRexPluginBase, IExternalAuthProviderPlugin
{
    private readonly IHttpContextAccessor _contextAccessor;
    private readonly ILogger<GoogleExternalAuthPlugin> _logger;
    private readonly IHWSEntitlements _obrovikEntitlements;
    private readonly ITalteRexContext _talteRexContext;
    /// <summary>
    /// The only route to config, secrets, environment variables and host actions, so the
    /// constructor rejects null for it.
    /// </summary>
    private readonly IComponentContext _componentContext;

    /// <summary>
    /// Besides naming the plugin, this code is the namespace under which every config value and
    /// secret here is written and read back.
    /// </summary>
    public override string GetCode() => "OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE";

    public override string GetProvider() => "OBROVIK_PROVIDER_EXTERNAL_AUTH";

    public override void Load()
    {
        // Loading checks nothing; a plugin with no stored config still reports COMPONENT_LOADED.
        Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
    }

    public override async Task<APIResult> TestConfiguration(Dictionary<string, object>? configs)
    {
        try
        {
            // A null dictionary is treated as empty, which falls into the all-blank success case
            // below.
            if (configs == null)
                configs = new Dictionary<string, object>();

            var clientIdKey = OBROVIKConfiguration.Get().Google().ClientId;
            var clientSecretKey = OBROVIKConfiguration.Get().Google().ClientSecret;
            var redirectUriKey = OBROVIKConfiguration.Get().Google().RedirectUri;

            // Values are turned into strings and trimmed before checking, so "  abc  " is judged
            // as "abc".
            var clientId = configs.GetValueOrDefault(clientIdKey)?.ToString()?.Trim();
            var clientSecret = configs.GetValueOrDefault(clientSecretKey)?.ToString()?.Trim();
            var redirectUri = configs.GetValueOrDefault(redirectUriKey)?.ToString()?.Trim();

            var hasClientId = !string.IsNullOrWhiteSpace(clientId);
            var hasClientSecret = !string.IsNullOrWhiteSpace(clientSecret);
            var hasRedirectUri = !string.IsNullOrWhiteSpace(redirectUri);

            // A fully blank form passes. Otherwise only the fields present are checked, in the
            // order client ID, secret, redirect URI, and the first failure is returned.
            if (!hasClientId && !hasClientSecret && !hasRedirectUri)
            {
                return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
            }

            if (hasClientId)
            {
                // This is only a substring test: "123-x.apps.googleusercontent.com" passes, while
                // "123-x" fails with INVALID_GOOGLE_CLIENT_ID.
                var validClientId = clientId!.Contains(".apps.googleusercontent.com");
                if (!validClientId)
                {
                    return ErrorCodes.Get().GoogleExternalAuth().INVALID_GOOGLE_CLIENT_ID.GetAPIResult();
                }
            }

            if (hasClientSecret)
            {
                // Length is counted after trimming: a 9-character secret fails and a 10-character
                // one passes.
                if (clientSecret!.Length < 10)
                {
                    return ErrorCodes.Get().GoogleExternalAuth().INVALID_GOOGLE_CLIENT_SECRET.GetAPIResult();
                }
            }

            if (hasRedirectUri)
            {
                // Only absolute URIs pass, so "/callback" fails here.
                var validUri = Uri.TryCreate(redirectUri, UriKind.Absolute, out var uriResult);
                if (!validUri)
                {
                    return ErrorCodes.Get().GoogleExternalAuth().INVALID_GOOGLE_REDIRECT_URI.GetAPIResult();
                }

                if (uriResult!.Scheme != Uri.UriSchemeHttps && uriResult.Scheme != Uri.UriSchemeHttp)
                {
                    return ErrorCodes.Get().GoogleExternalAuth().INVALID_GOOGLE_REDIRECT_URI.GetAPIResult();
                }
            }

            return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
        }
        catch (Exception ex)
        {
            // Any exception during checking becomes INVALID_CONFIGURATION carrying the exception
            // message rather than being thrown.
            return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Each key is written only when its value is non-blank, so leaving a field out keeps whatever
    /// is already stored. Values are stored untrimmed and are not run through TestConfiguration.
    /// Each async store call is blocked on so the method can return synchronously.
    /// </summary>
    public override APIResult SaveConfiguration(Dictionary<string, object>? configs)
    {
        if (configs == null)
            configs = new Dictionary<string, object>();

        var clientIdKey = OBROVIKConfiguration.Get().Google().ClientId;
        var clientId = configs.GetValueOrDefault(clientIdKey)?.ToString();
        if (!string.IsNullOrWhiteSpace(clientId))
        {
            _componentContext.Config.SetConfig(GetCode(), clientIdKey, clientId).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        var clientSecretKey = OBROVIKConfiguration.Get().Google().ClientSecret;
        var clientSecret = configs.GetValueOrDefault(clientSecretKey)?.ToString() ?? "";
        if (!string.IsNullOrWhiteSpace(clientSecret))
        {
            // The secret goes to the secret store rather than plain config; Authenticate reads it
            // back with GetSecret under the same key.
            _componentContext.Config.SetSecret(GetCode(), OBROVIKConfiguration.Get().Google().ClientSecret, clientSecret).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        var redirectUriKey = OBROVIKConfiguration.Get().Google().RedirectUri;
        var redirectUri = configs.GetValueOrDefault(redirectUriKey)?.ToString();
        if (!string.IsNullOrWhiteSpace(redirectUri))
        {
            _componentContext.Config.SetConfig(GetCode(), redirectUriKey, redirectUri).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        // Unlike the other three keys, the signup role is not checked by TestConfiguration.
        var signupRoleKey = OBROVIKConfiguration.Get().Google().DefaultSignupRole;
        var signupRole = configs.GetValueOrDefault(signupRoleKey)?.ToString();
        if (!string.IsNullOrWhiteSpace(signupRole))
        {
            _componentContext.Config.SetConfig(GetCode(), signupRoleKey, signupRole).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }





    /// <summary>
    /// No services are registered; the collection is handed back as received.
    /// </summary>
    public override Microsoft.Extensions.DependencyInjection.IServiceCollection ConfigureServices(
        Microsoft.Extensions.DependencyInjection.IServiceCollection services,
        bool isProduction)
    {
        return services;
    }

    /// <summary>
    /// No setup work is done in any phase; the result is always COMPONENT_INSTALLED.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user)
    {
        try
        {
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Like Install, this does no work and reports COMPONENT_UNINSTALLED.
    /// </summary>
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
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


    public GoogleExternalAuthPlugin(
        IComponentContext componentContext,

        IHttpContextAccessor contextAccessor,
        ILogger<GoogleExternalAuthPlugin> logger,
        ITalteRexContext talteRexContext,
        IHWSEntitlements obrovikEntitlements
        )
    {
        // Only the component context and entitlements are required; a null context, logger or
        // accessor is accepted as is.
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in GoogleExternalAuthPlugin."); ;
        _obrovikEntitlements = obrovikEntitlements ?? throw new InvalidOperationException("OBROVIK Entitlements must be provided via factory in GoogleExternalAuthPlugin."); ;
        _talteRexContext = talteRexContext;
        _logger = logger;
        _contextAccessor = contextAccessor;
    }

    /// <summary>
    /// Builds Google's consent URL from stored config and returns it in the result's Data. A
    /// missing client ID is reported before a missing redirect URI.
    /// </summary>
    public async Task<APIResult> Login()
    {
        try
        {
            var clientId = (await _componentContext.Config.GetConfig(GetCode(), OBROVIKConfiguration.Get().Google().ClientId))?.ToString() ?? "";
            var redirectUri = (await _componentContext.Config.GetConfig(GetCode(), OBROVIKConfiguration.Get().Google().RedirectUri))?.ToString() ?? "";

            if (string.IsNullOrWhiteSpace(clientId))
            {
                return ErrorCodes.Get().GoogleExternalAuth().CLIENT_ID_MISSING.GetAPIResult();
            }
            if (string.IsNullOrWhiteSpace(redirectUri))
            {
                return ErrorCodes.Get().GoogleExternalAuth().REDIRECT_URI_MISSING.GetAPIResult();
            }

            // Escaped below as "openid%20email%20profile".
            var scope = "openid email profile";
            var googleUrl = GoogleUrl("https://accounts.google.com/o/oauth2/auth")
                + "?client_id=" + Uri.EscapeDataString(clientId)
                + "&redirect_uri=" + Uri.EscapeDataString(redirectUri)
                + "&response_type=code"
                + "&scope=" + Uri.EscapeDataString(scope)
                + "&access_type=offline"
                + "&prompt=select_account";

            return SuccessCodes.Get().GoogleExternalAuth().REDIRECT_URL_CREATED.GetAPIResult(googleUrl);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Starts linking a Google account to the signed-in user: the authentication provider re-checks the password or
    /// code and issues a link intent, which goes to Google as the state of the consent URL.
    /// </summary>
    public async Task<APIResult> Link(string? password, string? code)
    {
        // The authentication provider must accept the password or code first; until it does, no
        // Google URL is built.
        var intentResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
        {
            Action = Actions.Get().Provider().Authentication().CreateLinkIntent,
            Data = new CreateLinkIntentModel() { Password = password, Code = code }
        });
        if (!intentResult.Success)
        {
            return intentResult;
        }
        // Login's own errors, such as a missing client ID, are passed through unchanged.
        var loginResult = await Login();
        if (!loginResult.Success)
        {
            return loginResult;
        }
        // The token is read from the intent result's Data under "LinkIntentToken". If it is absent
        // the state is empty, and Authenticate then takes the login path rather than linking.
        var linkIntentToken = (intentResult.Data as Dictionary<string, object>)?.GetValueOrDefault("LinkIntentToken")?.ToString() ?? "";
        // Login's URL already has a query string, so the state is added with "&".
        return SuccessCodes.Get().GoogleExternalAuth().REDIRECT_URL_CREATED.GetAPIResult(loginResult.Data + "&state=" + Uri.EscapeDataString(linkIntentToken));
    }

    public string GetDisplayName() => "Google";

    public string GetLogoUrl() => "";

    // Set on a machine without Google (a stand-in answering Google's paths), this base URL replaces Google's hosts;
    // unset, Google's own URLs are used.
    private const string GoogleBaseUrlKey = "OBROVIK_PLUGIN_EXTERNAL_AUTH_GOOGLE_BASE_URL";

    /// <summary>
    /// An unset variable reads as an empty string, which GoogleUrl treats as "use Google directly".
    /// </summary>
    private string GoogleBaseUrl() => _componentContext.Environment.GetEnv(GoogleBaseUrlKey) ?? "";

    private string GoogleUrl(string url) =>
        string.IsNullOrWhiteSpace(GoogleBaseUrl()) ? url : GoogleBaseUrl().TrimEnd('/') + new Uri(url).PathAndQuery;

    // The ID token check downloads Google's signing keys itself; this sends that download through GoogleUrl too.
    private sealed class GoogleBaseUrlClientFactory(GoogleExternalAuthPlugin plugin) : global::Google.Apis.Http.HttpClientFactory
    {
        /// <summary>
        /// Every HttpClient the Google library builds through this factory gets the rewriting
        /// handler.
        /// </summary>
        protected override System.Net.Http.HttpMessageHandler CreateHandler(global::Google.Apis.Http.CreateHttpClientArgs args) => new GoogleBaseUrlHandler(plugin);
    }

    /// <summary>
    /// Wraps a new HttpClientHandler as the inner handler that actually sends the rewritten
    /// request.
    /// </summary>
    private sealed class GoogleBaseUrlHandler(GoogleExternalAuthPlugin plugin) : System.Net.Http.DelegatingHandler(new System.Net.Http.HttpClientHandler())
    {
        protected override Task<System.Net.Http.HttpResponseMessage> SendAsync(System.Net.Http.HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
        {
            // Each outgoing request, including the signing-key download, has its host swapped by
            // GoogleUrl before being sent.
            request.RequestUri = new Uri(plugin.GoogleUrl(request.RequestUri!.ToString()));
            return base.SendAsync(request, cancellationToken);
        }
    }

    /// <summary>
    /// This one provider name is passed to the link, SSO and signup actions, so identities recorded
    /// by one are matched by the others.
    /// </summary>
    private const string IdentityProvider = "google";

    /// <summary>
    /// Either a code or an ID token is accepted. A non-blank state links the Google account to the
    /// user behind that intent; otherwise the user is logged in, or signed up when no user is
    /// found. Every failure comes back as an APIResult rather than an exception.
    /// </summary>
    public async Task<APIResult> Authenticate(string? code, string? idToken, string? state)
    {
        try
        {
            var clientSecret = await _componentContext.Config.GetSecret(GetCode(), OBROVIKConfiguration.Get().Google().ClientSecret) ?? "";
            var clientId = (await _componentContext.Config.GetConfig(GetCode(), OBROVIKConfiguration.Get().Google().ClientId))?.ToString() ?? "";
            var redirectUri = (await _componentContext.Config.GetConfig(GetCode(), OBROVIKConfiguration.Get().Google().RedirectUri))?.ToString() ?? "";

            // The client ID and secret are required even when only an ID token is supplied; the
            // redirect URI is needed only for the code exchange.
            if (string.IsNullOrWhiteSpace(clientId))
            {
                return ErrorCodes.Get().GoogleExternalAuth().CLIENT_ID_MISSING.GetAPIResult();
            }
            if (string.IsNullOrWhiteSpace(clientSecret))
            {
                return ErrorCodes.Get().GoogleExternalAuth().CLIENT_SECRET_MISSING.GetAPIResult();
            }

            // A code takes precedence: its exchange overwrites any ID token the caller passed.
            if (!string.IsNullOrWhiteSpace(code))
            {
                if (string.IsNullOrWhiteSpace(clientSecret))
                {
                    return ErrorCodes.Get().GoogleExternalAuth().CLIENT_SECRET_MISSING.GetAPIResult();
                }
                if (string.IsNullOrWhiteSpace(redirectUri))
                {
                    return ErrorCodes.Get().GoogleExternalAuth().REDIRECT_URI_MISSING.GetAPIResult();
                }
                // These are the standard OAuth 2.0 authorization-code grant fields, and the
                // redirect URI must match the one used in the consent URL.
                var tokenRequest = new Dictionary<string, string>
                {
                    { "code", code },
                    { "client_id", clientId },
                    { "client_secret", clientSecret },
                    { "redirect_uri", redirectUri },
                    { "grant_type", "authorization_code" }
                };
                var client = new System.Net.Http.HttpClient();
                var response = await client.PostAsync(GoogleUrl("https://oauth2.googleapis.com/token"),
                    new System.Net.Http.FormUrlEncodedContent(tokenRequest));
                var json = await response.Content.ReadAsStringAsync();
                // A reply without an id_token, such as an error body, leaves idToken null, and the
                // check below reports "Google token missing".
                dynamic? tokenResult = JsonConvert.DeserializeObject(json) ?? "";
                idToken = tokenResult?.id_token;
            }

            // This is also reached when neither a code nor an ID token was given.
            if (string.IsNullOrWhiteSpace(idToken))
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Google token missing");
            }
            // The token must name this client ID as its audience. A mismatch, expired token or bad
            // signature makes ValidateAsync throw, and the catch below turns that into a GENERIC
            // result.
            var validationSettings = new GoogleJsonWebSignature.ValidationSettings
            {
                Audience = new[] { clientId },
                HttpClientFactory = string.IsNullOrWhiteSpace(GoogleBaseUrl()) ? null : new GoogleBaseUrlClientFactory(this)
            };
            var payload = await GoogleJsonWebSignature.ValidateAsync(idToken, validationSettings);
            var email = payload.Email;
            // Subject is Google's account identifier, passed on as the external identity alongside
            // the e-mail.
            var googleId = payload.Subject;
            var fullname = payload.Name;
            // A state is the link intent that Link sent through Google: the Google account is bound to that user.
            if (!string.IsNullOrWhiteSpace(state))
            {
                // The link action's result is returned as is, and neither login nor signup runs on
                // this path.
                return await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Authentication().LinkExternalIdentity,
                    Data = new LinkExternalIdentityModel() { Provider = IdentityProvider, Subject = googleId, Email = email, LinkIntentToken = state }
                });
            }
            // LoginSSO signs in the user the Google account is linked to, else the user of its e-mail.
            var loginRequest = new TalteRexComponentActionRequest()
            {
                Action = Actions.Get().Provider().Authentication().LoginSSO,
                Data = new LoginSSOModel()
                {
                    Email = email,
                    Provider = IdentityProvider,
                    SubjectId = googleId,
                }
            };

            // Anything other than USER_NOT_FOUND, success or another error, is returned unchanged.
            // Only a missing user leads on to signup.
            var loginResponse = await _componentContext.Actions.RunAction(loginRequest);
            if (loginResponse.ErrorCode != ErrorCodes.Get().Authentication().USER_NOT_FOUND.Code)
            {
                return loginResponse;
            }
            else
            {
                // Generate a unique username: fixed base + optional suffix (numeric or random alphanumeric)
                var username = await GetAvailableUsernameAsync(email, googleId);
                // Signs up with an empty password, flagged as external, and with the same provider
                // and subject pair that LoginSSO was given.
                var signupRequest = new TalteRexComponentActionRequest()
                {
                    Action = Actions.Get().Provider().Authentication().Signup,
                    Data = new SignupModel()
                    {
                        Username = username,
                        Fullname = fullname,
                        Email = email,
                        Password = "",
                        IsExternalAuth=true,
                        ExternalProvider = IdentityProvider,
                        ExternalSubject = googleId
                    }
                };

                return await _componentContext.Actions.RunAction(signupRequest);
            }

        }
        catch (System.Net.Http.HttpRequestException ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
        catch (TalteRexException ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    private async Task<string> GetAvailableUsernameAsync(string email, string googleId)
    {
        var baseUsername = Helpers.UsernameHelper.FromEmail(email, googleId);
        var username = baseUsername;
        var suffix = 1;
        while (await IsUsernameTakenAsync(username))
        {
            username = $"{baseUsername}{suffix}";
            suffix++;
        }
        return username;
    }

    private async Task<bool> IsUsernameTakenAsync(string username)
    {
        // The comparison is case-insensitive, so "JohnDoe" counts as taken when "johndoe" exists.
        var queryParams = new List<DatabaseQuerySearchItem>()
        {
            new DatabaseQuerySearchItem(){Name = "Username", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = username}
        };
        var request = new TalteRexComponentActionRequest()
        {
            Action = Actions.Get().Provider().Database().GetRecords,
            Data = new GetRecordsModel()
            {
                Collection = "OBROVIK_PROVIDER_AUTHENTICATION_USERS",
                Parameters = queryParams
            }
        };
        var result = await _componentContext.Actions.RunAction(request);
        // A failed lookup counts as "not taken", which ends the loop in GetAvailableUsernameAsync
        // on the current name.
        if (!result.Success)
        {
            return false;
        }
        var users = result.Data as List<Dictionary<string, object>>;
        // A name counts as taken only when the first returned record has a non-empty Username.
        // Data of any other shape reads as free.
        return users?.Count > 0 && users[0]?["Username"]?.ToString()?.Length > 0;
    }
}
