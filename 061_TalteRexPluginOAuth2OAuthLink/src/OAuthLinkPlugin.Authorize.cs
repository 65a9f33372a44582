/*
 * Provider settings, install-time setup, the OpenID discovery document and the routing of
 * authorization requests, all working through the component context and the current HTTP request.
 * UpdateSettings and Install write configuration and secrets. GetOpenIdConfiguration and Authorize
 * each return early unless CheckOAuth2Tier succeeds, and both build their URLs from
 * GetRequestBaseUrl. Authorize calls GetUserId, which runs the authentication provider's GetUserId
 * action on the current request user. The result decides whether the caller is sent to the login
 * page or to the consent page with a freshly generated request token. The constructor sets the
 * component context, accessors and logger that every method shares.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Claims;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.OAuth2;
using TalteRex.Plugin.OAuth2.OAuthLink.Enums;
using TalteRex.Plugin.OAuth2.OAuthLink.Extensions;
using TalteRex.Plugin.OAuth2.OAuthLink.Helpers;
using TalteRex.Plugin.OAuth2.OAuthLink.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;

namespace TalteRex.Plugin.OAuth2.OAuthLink
{
    public partial class OAuthLinkPlugin : TalteRexPluginBase, IOAuth2ProviderPlugin
    {
        /// <summary>
        /// Runs synchronously even though it returns a Task. The two config writes block, and the
        /// result is wrapped with Task.FromResult. An exception from SetConfig reaches the caller
        /// as an exception, not as an APIResult.
        /// </summary>
        public Task<APIResult> UpdateSettings(UpdateSettingsOAuthLinkModel request)
        {
            // A null request or null Data becomes an empty dictionary, so the lookups below never
            // throw and both values fall back to their defaults.
            var data = request?.Data ?? new Dictionary<string, object>();

            // A missing key, a null value and a value that trims to nothing all become "". For
            // example, "  Acme  " is stored as "Acme".
            var displayName = data.GetValueOrDefault("OBROVIK_PROVIDER_OAUTH2_DISPLAY_NAME")?.ToString()?.Trim() ?? "";
            var logo = data.GetValueOrDefault("OBROVIK_PROVIDER_OAUTH2_LOGO")?.ToString()?.Trim() ?? "";

            // Guarantees a non-empty display name is always stored.
            if (string.IsNullOrWhiteSpace(displayName))
            {
                displayName = "Dorravel Workspace";
            }

            // An empty logo, or one that IsLegacyDefaultLogo accepts, is replaced by the built-in
            // data URI image below. Any other string is stored exactly as trimmed.
            if (string.IsNullOrWhiteSpace(logo) || IsLegacyDefaultLogo(logo))
            {
                logo = "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAIAAAACACAYAAADDPmHLAAAACXBIWXMAAAIVAAACFQEa0KbfAAAAGXRFWHRTb2Z0d2FyZQB3d3cuaW5rc2NhcGUub3Jnm+48GgAAEOFJREFUeJztnXlwVMedx7+/fm8OIQ5JgG4ZAxIgLMAcAWSwwcFVMTZJ1rWgPSrZVOyNYZ3YYIOEOGwsG9sCe0nWRxKytmvLqWw5kGzVJsHe1HqT+AAEFoeBcEkWYBAYg+ULLGlmXv/2DxAeSXO8N/PU80YzH6lLo3n9+v3m/X7z6193v+4mZkaa1EUkWoA0iSVtAClO2gBSnLQBpDhpA0hx0gaQ4qQNIMVJG0CKkzaAFCdtACmOrvqCRESF1z06jxnThZCdDLGz9eS6HarlcAJly/2TNYgbCGiXrDUc24RW1TKQyrGAkpKHyyTo1yBM7naAsY+JVp39oO6PyoRJIGMeNO4UROsBvjHo7QAI/+ER2rL3nsZlVbIoM4CSkrocicBeEEZEyPY/kozl5049eViJUIoZU+2fIaTYAGBOhGxvFgzWbvvzOgRUyKQsBjDI/yATj2CE+pFglmCWt5Okg4Ula1/JG7UmT5Vsfc34GpSNW2FsFVLsRGTlA8Ccs5/Je1XIBagMAplvBzO+SjIoMYBrSQDyu7qfjxWUrKkuK3vAo0xGm5mwDHnjVhgvSGn8FcBCEAgERE2Cv6tKRmUGQOAiQOKrxL1SD58wBDA2XuoYcLigeOVCVXLaQcUPMXBstVzndxnNINwHgsuU4q8mIoxRJauyVoBkKUAhDvQKQXq9MQrA1oLi2l2S8dD51nrHthimLYbr8iD5fR7AjxJQEEdRGbYJFQWF/QDB7j8ogRHNM1zNM0OQfKewZOWL+fnVmerkNse4lYFbL2XJQyywGUQFoCtf5ZiTItQaQDd3L4OSmR8JhiTJxj2syddp2mKXOtkjM7YWkwDxOoAxUV28w1BmAFfU/pXSQ3qDXqlHoHg1EXBz3rnMf1Ile3TkPQDMBatmYwFFKGwFGCFcfy83j1DVQWh/gG8rkz0KBCq0EuQ5yQCUBYHcO7i7dsRCIdfyE1AUr0xplI4FcNAfq72PIfM7ZyDLgXW7WdQZAEtz2UK8ipYz4QiYF8dBYgOOqAK65zL9tsNupGkc5i0UegAbYoCg/I7Tv8MUaxb1MUDQa/NKdJy6+w2KqwAriuQo2R1kFEn67QccFwSGVqrjQ4B0EBid0EGgLc1BR2BasjDeIlFOJAExgIlbxWH/cS5xajBRn9JhVYBjY/x+i4P6AZK4OkgHgWYwEQNE1amDlB5MOgg0AYeOAaLfD4fdsXgx4y3642ighLTwuZJQ6UlaDSieGRRCsRzhWMQzk9BIHIjSVoBV59+jAPtksZsk/fYDyoNAm5QeS1F9iRUDcJLcUGoAPfoBwt4IcwPHSYvDvIW6foCIcxD7QXXgMMWaJYH9ADEo3YF6T3bUxwCW+n6SROMCSFYXoLAKMDcWkDRKDyYdBJohjhigl+Pgq9NskxCHia3OACTAZGFIuBfxxhB9jMMUaxaFo4GG7WVOvPmdbPbRPzNRac9j5icNRNdcqLIkcycEDvo0fhV33GT6ak5D+SJRNsGujMLz7BdHQcjt6y9fKF9DRAADngCt91/8bLuRO4Rhnx9Q5k+SzgAIWsuwwm9+PmBg6TcSLctVcl07jtwlCnL2+6eXZUHQ9RFzO6zmcs70qui0Zw4e+2ZJ6QNFAwaW3hg9u1q0c203ev7wbp443/YmEKG+Mzc5NO0BgtH0jH25xVVZbvfwOYmWJRJkyAz3juNzOGfgcd/scsm6Ni7WomwVLALONgCi89k5s5sHD50xK9GiWIHaLo3x/L4x4J88+k3j+mEzYXbtgATgVAMIeDJKduQV/c1kEp6kUv41mHXX3uY5WsuHzf455R2saxUWzk5dD0DCfSSv+C72eItvSdrGdRDi00ulnt81ykBF8duBMYVTADKzvlEqGgB9Nihr0ns5uV+fDVAyBafRYQj94JmbtZMfn/bNLT/GHteURIvUhSNutMuVvbNo1BJ/du68W/qd8oOgL9pLvH/YO9l16Mx2MD6JlFWVTAn1AETiZE7+grbMQWWViZRDKQzSj7bO0k9e+Kjz1vENMtMzM0Sufm8A7ZmDx+7OyZ0/k4R2fYJkSCwdvlzP6/tzjdKCnb5JJWNANDQRYig3AE0f+G5uSVW+y5Xt6Da9KrTmc5UZpy9+6rtl3G5jyIDpV9/2q7q+MgMgXW8aMvSWo4OzJqcV35NOf5b7fw9ON64bvsc/fVQhAztVXVpZwFU04v6qQVlT3kevp0MTymcALiVaiC60Dy5M9G7b/5+uAfQ9VddUumMIAIyvfHuKkNomEIf0BBThPytEPpP2MBkrDu6c/RciiIrpO+YT0TMAQnbdxh+RUYhX3WAAvzY0ufbg9pvej/tyFlBuAF1UVL7zTUj6MQijuwmE8P9ZIcyZbQR6bOx1Z57fsmVRtwGbadP2uPy67z4GHgcwyB4pepfQsywG3mBQ7YGGGXvivkwMJMwAgCs3vVNvv49BdQCGAH1mAAEAL7sDvjWNjXMvRjpvyuzthUZA1DNwbdOGPjEAwiGS/Ni+XZVb4y4+DhJqAF1MmLkrjzmwHoS7qVtcEr8BEPBnFrT0wI7Kg1bOn1jZcBuYnwMwzl4D4BZmrD2wu/JVdsAcGEcYQBcTKhvKSRqbmHD7lXfiMoBWYlp9YHflL2O90V3VAkJUC5alAS6B8K9fZn/yVNNr8ztjL8te1O0atto/QxJ+CgKTxEutHte/c5idsSbMeOcugJ4G0ehQx6PQweCnvQFvfWPj1C/jFBsAMGnmrmIiuYkZi2I43WCIF3W37+G9b918IVymiqrDbu/loQtBGAohX2r8XYEtskdDmQEUr/HtAxD8JM8hCLn0zOPeP4XKX3bH6x7vx4MfANEaXI0PosHAfwspHzqwe3aLDSL3YmJlw210tVowecobLPBQpOqHCDTtjvN/z+D1uLI9DgB+sXFbwQ/iFtgESgyACFS0yudD6I6n30ghV5xd7z0V6tzyGbuH6hR4BMAPAWhhLtFE4GUHGma9ZpPIYTFXLfBxZlp7IEqAN2X++XlC8AYAU3sc2te4LV/JiKEaA6iDKOr0RXouvJ0Jz/rd7vUfrQvdMTNh5q6JTMYmYswLevtzAI95Ap5nGxunKus+BcJWC20grnP5PT+LJM+UOz4cLwiPAuGqFNrfuC1vcuhj9qLMAIo7Os1MDDjDzGvO1HtfCZdhwoydC0hgIYNb2XA9d2j31z60UVTLTJy+4xYQvk1E5wyBlw/tqGwLl3f6N86WsKatZeJ7EN6bIZUNoIu/QNDS00+4D/SZUAq56fYzOT6h14CwFIA3+hnqDEDhEjGWcs+FwXtKVna+LA3fmtZnBkXsvHEqVyP7f4HmehTgrETLEwqVO4daTToR36vprmMjajuXUlUkl+ksqA5i2oIPF3kv5xwF+CdOVT6gdNewmFMOM/+keGTnuyNqO2YrkzdGpi/46Lap757bC2ALgJGJlica6p4HiPt8ngzGWyNqOn7l0wMPnXtyYNhOlUQw+c4LN5KQPybC3GvfK7LwuRPUIeuALWMsQQC+4wloE6kKU3hLH0w5joFp37owW+j8fwC5ex6L/LGDDgZZisKdY53xVLBVGJh43agOxzxIygI1ILhDzvMTkRL1TqR250h1VYDNLk76ZY69JcYOC1wXVWlmP7+VasMGkq0KuIYQ5JxWAZlw2ha0KhXGAw6aGWQNlg6S3dQqYdztT0T642rhdlcBxPH3C4za4J8EAC0rXe/FUw6bUhh1+2MqrwIcskqYdYg4ZtlL6/1TQXhGgOcCQOkGXwOkWNG8St8eU4HCYiztnGdwktcDcMTBlNCUbWwvZoiHQdRzMGYmEb9dVh/4DTRjVVO1x9qTuYLMrnp/hV6BntWdU+zDOfWoRQhkWvay5zBYtnfUAmIZMWWELRK8CIb4Vlm9/3kfXE+cqo04gTPozOBGPGB6H5Rr2Xq4/P4YA9jdCgBxVA9wax300wM672ZGHUD5Jkv2AFjuhv/usnraEOjU/+3EOnREPKNXDUCOC/bCoXAwyN4kouxAM/rpzgWnMzoPMGMzALPKDyabGPUut3F4zJPGP1Jd+HslicA9k7CQQpyvimQYDAqdwlC2wXfDyKc7tjH49wyU2yD4SBD/qswdOFBWb4R+gkeI8L16vRLM9RYqImlbAT39Z+mm9hJp0HoIfIf65hbeQMxbyp4K/ImYlx9f7drfdSBsMzBkr16EyWEJIGlbAV03LP8ZZGbI9h+RoLUABtp8lV4Q8HUQ7Rn7VOC3AaGveH8lPojUEdQ92Itc8Fcv1VlDErcCIEZu7FwygPhREOUp/gYJBhZpMjB/TD02egVF1pmVMWE7F5w1gUIPYK+GeLjrb4l4XvScfcpAMB7zFboPuc752wD0GKCy2r6nq7/9MQi0GSaj19h7opBeUeErcn8CwvnuAV6PADBUoBgiSdEfDcBSlM/Rk8NgN432FXt9EHQ6ooJDtgxCJEU49KHQ6P0AscK2R6NBZetc0lnkdrMQzaHa9t37BxAxqcKhHsBk6muRYzEWDXn+Am0YBP01shWnmAdIOu3HAWuU5SvUr4fAvkTLEg11VQDbmxwPIdNX4BoPDbsTLUokkrYVYAOtYDxOQD2APplODoLHl++aLHU09En5NqAwBjAR2VtJsXOZCBt0cpc317ofaVrpXpWV7R7HwGIA9s81ILgC+a4Z0kPK1v6zQtKOBsaAn4FfSAqUNtW4a4/W4IuuA433wt9c6/qFx+MaB/AGAHYv4UKBYXqlzKBdNpcbN8nbCrB27TdI0JSWGs/iE9WZYaeTH3oQbU217lqpyQkA2bt6FwGBofoMI1Nsh4OiWIVTwxLxmXk3M6pbVnrfsnLW+9WeJgBVZRv9M2FgEwDbJqEY2dosEtQgvjCmwwExmFOnh8fLKQCPtNR4f8lxXLmpxtVAwKzSemMhMTYCfL0dwgWGiJlCQ6P+qTEJgMuOMmMl4RZoM23MXKt5vWNbqr2vxKP8Lhjgplpt62WfdgMTanFlWZq4kQPFtECOdhhAux3lxUp/MQAfmJ9lV8foEzUZG5rutz2IQ+s6fNlUq28gtz4awLOItDegSeQAMck/TD/JRLYYVSwkuwFIgLZKwriWmoylJ5ZlfdrXFzy2HBePr9KXQpMTQNgWb3nspfLAcHGBgY/tkM8qSWsA5OPDkNqUlmpP1ckV3hOqr3+8xn3keK2+gEB3gnEknrLYLUYH8t2fM+GsXfKZJRkN4DAzqpofH7gk3ilddnBslfZak1+vIKbvATgfazms88hAngYQTtkoXlSSyQDOgPj7RwtyJhzdnJPQFbZ7wusgj63WXnH79FJi1AFR5hGEK0cXhf58PRM6TtssYliULRU7bknbJwTEsljSJQa/oGty/aEXhjtmd49IjHoCI3Thrwfo7xBDxyUxGo+t1r/WB6L1Ql1XMLFVd+0H0/MBn3vU0Z8PrU0W5QNAyxqcOr7K9Q8AVzJgfcIpcd8MToVAmQGwpBcsZP8vSFlxZHP2/U0vO2sxKCscX+Xa1bxKv5mJqgAyrVRmEXalVLtRul/A+MVtLzHh7ghZdjJR9dGfZcc2TdvBlD0Hj/gi8CMmrEXEqpBfveI91KDUAIhA5UvaljGjFkDuV0d4H4OePLY557dO2EWjLyl/CkMNGOsA/gG6LxvrB+Gn7k695tA6+FTJk5AdQ8oegEcPXKwgKXIA4+Thnw9vUi5EgqmoQ47fZSyA4CIp+bxg1x+PrUGrajkctWVMGvUkUz9Amj4gbQApTtoAUpy0AaQ4aQNIcdIGkOKkDSDFSRtAipM2gBQnbQApzv8DbecMDkmQRo0AAAAASUVORK5CYII=";
            }

            // Both values go under the same group key. The display name is written first, so if
            // that write throws, the logo keeps its previous value.
            _componentContext.Config.SetConfig("OBROVIK_PROVIDER_OAUTH2", "OBROVIK_PROVIDER_OAUTH2_DISPLAY_NAME", displayName).ConfigureAwait(false).GetAwaiter().GetResult();
            _componentContext.Config.SetConfig("OBROVIK_PROVIDER_OAUTH2", "OBROVIK_PROVIDER_OAUTH2_LOGO", logo).ConfigureAwait(false).GetAwaiter().GetResult();

            return Task.FromResult(SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult());
        }

        /// <summary>
        /// Builds the secret one character per position. For each position it draws four
        /// cryptographic random bytes, reads them as an unsigned 32-bit number and picks Chars at
        /// that number modulo Chars.Length. For example, with 62 characters a draw of 125 selects
        /// index 125 % 62 = 1. A length of 0 returns an empty string, and a negative length throws
        /// from the StringBuilder constructor.
        /// </summary>
        public static string GenerateRandomSecret(int length = 32)
        {
            var sb = new System.Text.StringBuilder(length);
            // The buffer is reused; GetBytes overwrites all four bytes on every iteration.
            var rndBytes = new byte[4];

            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                for (var i = 0; i < length; i++)
                {
                    rng.GetBytes(rndBytes);
                    // The value is unsigned, so the modulo index is always between 0 and
                    // Chars.Length - 1. An empty Chars would throw DivideByZeroException.
                    var number = BitConverter.ToUInt32(rndBytes, 0);
                    sb.Append(Chars[(int)(number % Chars.Length)]);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Only the Data phase does any work. The issuer and signing secret are written
        /// only when they are blank, so running install again keeps values an administrator has
        /// already set.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user)
        {
            try
            {
                switch (phase)
                {
                    case OBROVIKInstallationPhase.Data:
                        // Holds the key names and the default issuer used below. Both values are
                        // read and written under this plugin's GetCode() group.
                        var oauthLinkConfig = OBROVIKConfiguration.Get().Plugin().OAuthlinkPlugin();
                        // A null or whitespace issuer counts as missing and receives
                        // DefaultJwtTokenIssuer.
                        if (string.IsNullOrWhiteSpace((await componentContext.Config
                                .GetConfig(GetCode(), oauthLinkConfig.JwtTokenIssuer).ConfigureAwait(false))
                            ?.ToString()))
                        {
                            await componentContext.Config
                                .SetConfig(GetCode(), oauthLinkConfig.JwtTokenIssuer,
                                    oauthLinkConfig.DefaultJwtTokenIssuer)
                                .ConfigureAwait(false);
                        }

                        // The signing secret is stored through GetSecret/SetSecret, not plain
                        // config, and is created only when none exists. An existing secret is
                        // therefore never regenerated here.
                        if (string.IsNullOrWhiteSpace((await componentContext.Config
                                .GetSecret(GetCode(), oauthLinkConfig.JwtTokenSecretKey).ConfigureAwait(false))?.ToString()))
                        {
                            await componentContext.Config
                                .SetSecret(GetCode(), oauthLinkConfig.JwtTokenSecretKey, GenerateRandomSecret())
                                .ConfigureAwait(false);
                        }

                        return SuccessCodes.Get().TalteRex()
                            .DATA_PHASE_COMPLETED.GetAPIResult();

                    // Every phase other than DataInstallation reports success without touching
                    // configuration.
                    default:
                        return SuccessCodes.Get().TalteRex()
                            .COMPONENT_INSTALLED.GetAPIResult();
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and returned as a generic error carrying the message. If
                // the secret step fails, the issuer written just before it stays in place.
                _logger.LogError(ex, ex.Message);
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        #region OAuth2 Actions
        /// <summary>
        /// Throws immediately when componentContext or obrovikEntitlements is null. The HTTP and action
        /// accessors and the logger are stored as given, even if null.
        /// </summary>
        public OAuthLinkPlugin(
            IComponentContext componentContext,
            IHttpContextAccessor httpContextAccessor,
            IHWSEntitlements obrovikEntitlements,
            IActionContextAccessor actionContextAccessor,
            ILogger<OAuthLinkPlugin> logger
        )
        {
            // Uses a null-coalescing throw so construction fails fast instead of failing later
            // inside an action.
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in OAuthLinkPlugin");
            _obrovikEntitlements = obrovikEntitlements ?? throw new InvalidOperationException("OBROVIK Entitlements must be provided via factory in OAuthLinkPlugin");
            _httpContextAccessor = httpContextAccessor;
            _actionContextAccessor = actionContextAccessor;
            _logger = logger;
        }
        /// <summary>
        /// Builds the discovery document from fixed capability lists plus the scope slugs stored as
        /// records. Every endpoint is derived from the base URL of the current request.
        /// </summary>
        public async Task<APIResult> GetOpenIdConfiguration()
        {
            APIResult tierCheck = await this.CheckOAuth2Tier();
            if (!tierCheck.Success)
            {
                return tierCheck;
            }
            // Dereferences the accessor without a null check, so a null accessor would throw here.
            var httpContext = _httpContextAccessor.HttpContext;

            // Build the issuer (base URL)
            string host = GetRequestBaseUrl(httpContext);
            // All endpoints share the request's base URL, which is also used as the Issuer. For a
            // base URL H, the token endpoint is H + "/OAuth2/Token".
            string authorizationEndpoint = host + "/OAuth2/Authorize";
            string tokenEndpoint = host + "/OAuth2/Token";
            string userInfoEndpoint = host + "/OAuth2/UserInfo";

            // Default response types
            var responseTypesSupported = new List<string>
            {
                "code",  // Authorization code flow
                "token",  // Implicit flow
                "id_token",  // ID token only
                "code token",  // Hybrid flow
                "code id_token",  // Hybrid flow
                "token id_token",  // Hybrid flow
                "code token id_token"  // Hybrid flow
            };

            // Subject types
            var subjectTypesSupported = new List<string>
            {
                "public"
            };

            // ID token signing algorithms
            var idTokenSigningAlgValuesSupported = new List<string>
            {
                "RS256"  // RSA with SHA-256 is standard and secure
            };

            // Starts empty, so the discovery document advertises no scopes when the record query
            // fails or returns nothing.
            var scopesSupported = new List<string>();
            // Load scopes from DB (admin-managed records)
            var scopesResult = await GetRecordsActionResult("OBROVIK_PROVIDER_OAUTH2_SCOPES");
            if (scopesResult.Success && scopesResult.Data != null)
            {
                // The as-cast yields null for any Data that is not a List<Dictionary<string,
                // object>>. In that case no scopes are added.
                var scopesList = scopesResult.Data as List<Dictionary<string, object>>;
                if (scopesList != null && (scopesList?.Count ?? 0) > 0)
                {
                    foreach (var scopeRecord in scopesList)
                    {
                        if (scopeRecord.ContainsKey("Slug"))
                        {
                            // Records without a Slug key, or with a null slug, are skipped.
                            string? slugVal = (dynamic)scopeRecord["Slug"];
                            if (slugVal != null)
                            {
                                // Slugs are lowercased before they are published, so "OpenID"
                                // appears as "openid". Duplicate slugs are kept as they come.
                                scopesSupported.Add(slugVal.ToString().ToLower());
                            }
                        }
                    }
                }
            }

            // Create the OpenID configuration
            var oauthOpenIdConfiguration = new OAuth2OpenIdConfiguration
            {
                Issuer = host,
                AuthorizationEndpoint = authorizationEndpoint,
                TokenEndpoint = tokenEndpoint,
                UserinfoEndpoint = userInfoEndpoint,
                ResponseTypesSupported = responseTypesSupported,
                SubjectTypesSupported = subjectTypesSupported,
                IdTokenSigningAlgValuesSupported = idTokenSigningAlgValuesSupported,
                ScopesSupported = scopesSupported,
                TokenEndpointAuthMethodsSupported = new List<string>(),
                ClaimsSupported = (List<string>)this.GetSupportedClaims().Data,
                CodeChallengeMethodsSupported = new List<string> { "S256" },
                GrantTypesSupported = new List<string> { "authorization_code", "refresh_token", "client_credentials" }
            };

            // ClaimsSupported reuses the list from GetSupportedClaims.
            // TokenEndpointAuthMethodsSupported is published as an empty list.
            return SuccessCodes.Get().OAuth2().OPEN_ID_CONFIG_LOADED.GetAPIResult(oauthOpenIdConfiguration);
        }

        /// <summary>
        /// Returns a new list on every call, so callers such as GetOpenIdConfiguration may keep or
        /// change it without affecting later calls.
        /// </summary>
        public APIResult GetSupportedClaims()
        {
            var claims = new List<string>
            {
                "email",
                "email_verified",
                "name",
                "username",
                "sub",
                "phone_number",
                "address",
                "scope",
                // Workspace-specific user context
                "roles",
                "is_root",
                "is_verified"
            };
            return SuccessCodes.Get().OAuth2().SUPPORTED_CLAIMS_LOADED.GetAPIResult(claims);
        }
        /// <summary>
        /// Returns a URL, not a redirect. A request with a non-empty AccessToken cookie that
        /// resolves to a user goes to the consent page with a request token. Every other request
        /// goes to the login page, and both pages carry the original query string.
        /// </summary>
        public async Task<APIResult> Authorize(OAuth2AuthorizationRequest parameters)
        {

            APIResult tierCheck = await this.CheckOAuth2Tier();
            if (!tierCheck.Success)
            {
                return tierCheck;
            }
            var httpContext = _httpContextAccessor.HttpContext;
            // When IsParamsValid rejects the validation result, that same result is returned
            // unchanged.
            APIResult validationResult = await this.ParamsValidation(parameters);

            if (!IsParamsValid(validationResult))
            {
                return validationResult;
            }

            string frontendPage = "";

            var host = GetRequestBaseUrl(httpContext);
            System.Console.WriteLine("Host");
            System.Console.WriteLine(host);
            // The query string built from the request parameters is appended to every page URL
            // returned below.
            var queryParams = GenerateQueryUrl(parameters, "");
            System.Console.WriteLine(queryParams);

            // A null HttpContext, or a request without an AccessToken cookie, skips straight to
            // the login URL at the end.
            if (httpContext?.Request.Cookies != null && httpContext.Request.Cookies.Keys.Contains("AccessToken"))
            {
                try
                {

                    if (!string.IsNullOrWhiteSpace(httpContext.Request.Cookies["AccessToken"]))
                    {

                        System.Console.WriteLine("[OAuth2] AccessToken cookie found");
                        var userId = await GetUserId();
                        System.Console.WriteLine($"[OAuth2] UserId: {userId}");
                        // Guid.Empty means the GetUserId action did not succeed or returned no
                        // data. The cookie is then treated as unusable and the caller is sent to
                        // login.
                        if (userId == Guid.Empty)
                        {
                            System.Console.WriteLine("[OAuth2] AccessToken cookie present but user id empty; redirecting to Login");
                            // Fallback: redirect to login
                            frontendPage = host + "/OAuth2/Login" + queryParams;
                            return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(frontendPage);
                        }

                        var requestToken = OAuth2JWTHelper.GenerateRequestToken(userId, this._componentContext);
                        // Any incoming request_token is removed first, so the consent URL carries
                        // only the freshly generated token. The separator depends on whether a '?'
                        // remains: if stripping leaves "?client_id=a", the result ends
                        // "?client_id=a&request_token=…"; if it leaves "", the result becomes
                        // "?request_token=…". The token is URL-escaped.
                        var queryWithoutRequestToken = StripQueryParam(queryParams, "request_token");
                        frontendPage = host + "/OAuth2/Consent"
                                                        + queryWithoutRequestToken
                                                        + (queryWithoutRequestToken.Contains('?') ? "&" : "?")
                                                        + "request_token=" + Uri.EscapeDataString(requestToken);
                        // The logged URL omits the request token.
                        System.Console.WriteLine("[OAuth2] Final Consent URL: " + host + "/OAuth2/Consent" + queryWithoutRequestToken);
                        return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(frontendPage);
                    }
                    else
                    {
                        // A cookie key with an empty value falls through to the login URL below.
                        System.Console.WriteLine("[OAuth2] AccessToken cookie NOT found");
                    }
                }
                catch (TalteRexException ex)
                {
                    // Any failure while resolving the user or generating the token yields
                    // DATA_NOT_VALID. Its data is the client's redirect_uri with the escaped exception
                    // message as its "error" parameter, joined by "&" when the URI has a query.
                    return ErrorCodes.Get().OAuth2().DATA_NOT_VALID.GetAPIResult(parameters.redirect_uri + ((parameters.redirect_uri ?? "").Contains('?') ? "&" : "?") + "error=" + Uri.EscapeDataString(ex.Message ?? ""));
                }
                catch (Exception ex)
                {
                    return ErrorCodes.Get().OAuth2().DATA_NOT_VALID.GetAPIResult(parameters.redirect_uri + ((parameters.redirect_uri ?? "").Contains('?') ? "&" : "?") + "error=" + Uri.EscapeDataString(ex.Message ?? ""));
                }
            }
            // Default path for requests with no usable cookie.
            frontendPage = host + "/OAuth2/Login" + queryParams;
            return SuccessCodes.Get().OAuth2().DATA_LOADED_SUCCESSFULLY.GetAPIResult(frontendPage);
        }

        public async Task<Guid> GetUserId()
        {
            // Without an HTTP context, an empty ClaimsPrincipal is passed to the action.
            var httpContext = _httpContextAccessor?.HttpContext;
            var user = httpContext?.User ?? new System.Security.Claims.ClaimsPrincipal();

            // Get current user info
            Guid userId = Guid.Empty;
            // Delegates identification to the authentication provider's GetUserId action, running
            // it through the component context, so this class never reads the cookie contents
            // itself.
            var userInfoRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().GetUserId,
                Data = new GetUserIdModel
                {
                    User = user
                }
            };

            var userInfoResponse = await _componentContext.Actions.RunAction(userInfoRequest);
            if (userInfoResponse.Success && userInfoResponse.Data != null)
            {
                // Assumes a successful action returns a boxed Guid; any other type would throw
                // InvalidCastException here. A failed action, or one with null data, leaves the
                // result at Guid.Empty.
                userId = (Guid)userInfoResponse.Data;
            }
            return userId;
        }
        #endregion

        #region AuthenticationProviderActions
        /// <summary>
        /// After the tier check passes, always returns the frontend redirect for "/oauth/login",
        /// whatever the request parameters contain.
        /// </summary>
        public async Task<APIResult> Login(OAuth2AuthorizationRequest parameters)
        {
            APIResult tierCheck = await this.CheckOAuth2Tier();
            if (!tierCheck.Success)
            {
                return tierCheck;
            }
            return RedirectToFrontendPage("/oauth/login");
        }
        #endregion
    }
}
