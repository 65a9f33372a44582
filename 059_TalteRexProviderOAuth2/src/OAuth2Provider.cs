/*
 * Configures, installs and runs a sign-in provider. At run time every request is handed to one
 * plugin that this class picks. SaveConfiguration stores three settings under this provider's
 * code: the selected plugin, a display name and a logo. Install and UnInstall create and remove
 * four collections in a fixed order, and Install also seeds scope and form rows. The public
 * request methods turn a loosely typed action payload into a typed request and pass it to
 * CallPlugin. AttachBearerPrincipal runs ahead of other actions: it checks a Bearer JWT through
 * the plugin and swaps the request's user for one built from the token's claims and the server's
 * own role and verification lookup.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Text.Json;
using System.IdentityModel.Tokens.Jwt;
using System.Collections.Generic;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.OAuth2;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Provider.OAuth2.Extensions;
using TalteRex.Provider.OAuth2.Constants;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Provider.OAuth2
{
    /// <summary>
    /// Every member reaches the outside world only through the injected component context and HTTP
    /// context accessor. It keeps no other instance state, so each call works from the current
    /// stored configuration and plugin list.
    /// </summary>
    public class OAuth2Provider : TalteRexProviderBase, IOAuth2Provider
    {
        /// <summary>
        /// This one context is used for plugin lookup, stored configuration, installation files,
        /// running actions and the root check. It is required at construction time.
        /// </summary>
        private readonly IComponentContext _componentContext;
        /// <summary>
        /// Only AttachBearerPrincipal reads this. It uses it to reach the current request's headers
        /// and to replace that request's user.
        /// </summary>
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// This is the incoming claim type that AttachBearerPrincipal reads from a verified token.
        /// It is matched case-sensitively.
        /// </summary>
        private const string OAuth2OrganizationClaim = "oid";
        /// <summary>
        /// This is the claim type AttachBearerPrincipal writes. Any copy already in the token is
        /// removed first, so its only source is a valid, non-empty Guid taken from the "oid" claim.
        /// </summary>
        private const string OrganizationClaim = "Organization";

        /// <summary>
        /// This reports the provider as required, which the base class's host can use to decide
        /// whether the provider may be left out.
        /// </summary>
        public override bool IsRequired => true;

        /// <summary>
        /// Every configuration key this class saves is stored under this code. UnInstall also
        /// passes it when it deletes collection information.
        /// </summary>
        public override string GetCode()
        {
            return "OBROVIK_PROVIDER_OAUTH2";
        }

        /// <summary>
        /// The status depends only on whether any provider plugin is registered at all. The
        /// plugin's type is not checked here, so a loaded status does not promise that CallPlugin
        /// will find an OAuth2 plugin.
        /// </summary>
        public override void Load()
        {
            var hasPlugins = true;

            if (!_componentContext.GetProviderPlugins().Any())
            {
                hasPlugins = false;
            }

            this.Status = hasPlugins
                ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult()
                : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
        }

        /// <summary>
        /// This saves the plugin choice, display name and logo one after another, blocking on each
        /// asynchronous write. If one write throws, the settings before it stay saved. A null
        /// dictionary is treated as empty, so each setting falls back to its default.
        /// </summary>
        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            if (configs == null)
            {
                configs = new Dictionary<string, object>();
            }

            var pluginConfigKey = OBROVIKConfiguration.Get().Provider().OAuth2().OAuth2ProviderDefaultPlugin;
            // The value is turned into text with ToString. A non-string object is therefore stored
            // as its text form, and a missing key gives null.
            var selectedPluginCode = configs.GetValueOrDefault(pluginConfigKey)?.ToString();

            // A blank or missing choice falls back to the code of the first registered plugin. For
            // example, sending {} stores that plugin's code, while sending the plugin key with the
            // value "MyPlugin" stores "MyPlugin" unchanged, without trimming it.
            if (string.IsNullOrWhiteSpace(selectedPluginCode) && !_componentContext.GetProviderPlugins().Any())
            {
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
            }
            _componentContext.Config.SetConfig(
                this.GetCode(),
                pluginConfigKey,
                string.IsNullOrWhiteSpace(selectedPluginCode)
                    ? _componentContext.GetProviderPlugins().First().GetCode()
                    : selectedPluginCode)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();

            // Save OAuth2 display name and logo
            var displayNameConfigKey = OBROVIKConfiguration.Get().Provider().OAuth2().OAuth2ProviderDisplayName;
            // A name such as "  Acme  " is stored as "Acme". A blank or missing name stores the
            // fixed default name.
            var displayName = configs.GetValueOrDefault(displayNameConfigKey)?.ToString();

            _componentContext.Config.SetConfig(
                this.GetCode(),
                displayNameConfigKey,
                string.IsNullOrWhiteSpace(displayName) ? "Dorravel Workspace" : displayName.Trim())
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();

            var logoConfigKey = OBROVIKConfiguration.Get().Provider().OAuth2().OAuth2ProviderLogo;
            // The submitted logo is trimmed before the checks below, so a value made only of
            // spaces counts as not submitted.
            var submittedLogo = configs.GetValueOrDefault(logoConfigKey)?.ToString()?.Trim();

            // If no logo is sent, the value already stored is kept, so saving other settings does
            // not wipe a logo set earlier.
            if (string.IsNullOrWhiteSpace(submittedLogo))
            {
                submittedLogo = _componentContext.Config.GetConfig(this.GetCode(), logoConfigKey)
                    .ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult()?.ToString()?.Trim();
            }

            // If there is still no logo, or the logo contains the fixed substring below (compared
            // exactly, case-sensitive), it is replaced by the built-in default image data URI.
            if (string.IsNullOrWhiteSpace(submittedLogo) ||
                submittedLogo.Contains("EUgAAAEAAAABACAY", StringComparison.Ordinal))
            {
                submittedLogo =
                    "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAIAAAACACAYAAADDPmHLAAAACXBIWXMAAAIVAAACFQEa0KbfAAAAGXRFWHRTb2Z0d2FyZQB3d3cuaW5rc2NhcGUub3Jnm+48GgAAEOFJREFUeJztnXlwVMedx7+/fm8OIQ5JgG4ZAxIgLMAcAWSwwcFVMTZJ1rWgPSrZVOyNYZ3YYIOEOGwsG9sCe0nWRxKytmvLqWw5kGzVJsHe1HqT+AAEFoeBcEkWYBAYg+ULLGlmXv/2DxAeSXO8N/PU80YzH6lLo3n9+v3m/X7z6193v+4mZkaa1EUkWoA0iSVtAClO2gBSnLQBpDhpA0hx0gaQ4qQNIMVJG0CKkzaAFCdtACmOrvqCRESF1z06jxnThZCdDLGz9eS6HarlcAJly/2TNYgbCGiXrDUc24RW1TKQyrGAkpKHyyTo1yBM7naAsY+JVp39oO6PyoRJIGMeNO4UROsBvjHo7QAI/+ER2rL3nsZlVbIoM4CSkrocicBeEEZEyPY/kozl5049eViJUIoZU+2fIaTYAGBOhGxvFgzWbvvzOgRUyKQsBjDI/yATj2CE+pFglmCWt5Okg4Ula1/JG7UmT5Vsfc34GpSNW2FsFVLsRGTlA8Ccs5/Je1XIBagMAplvBzO+SjIoMYBrSQDyu7qfjxWUrKkuK3vAo0xGm5mwDHnjVhgvSGn8FcBCEAgERE2Cv6tKRmUGQOAiQOKrxL1SD58wBDA2XuoYcLigeOVCVXLaQcUPMXBstVzndxnNINwHgsuU4q8mIoxRJauyVoBkKUAhDvQKQXq9MQrA1oLi2l2S8dD51nrHthimLYbr8iD5fR7AjxJQEEdRGbYJFQWF/QDB7j8ogRHNM1zNM0OQfKewZOWL+fnVmerkNse4lYFbL2XJQyywGUQFoCtf5ZiTItQaQDd3L4OSmR8JhiTJxj2syddp2mKXOtkjM7YWkwDxOoAxUV28w1BmAFfU/pXSQ3qDXqlHoHg1EXBz3rnMf1Ile3TkPQDMBatmYwFFKGwFGCFcfy83j1DVQWh/gG8rkz0KBCq0EuQ5yQCUBYHcO7i7dsRCIdfyE1AUr0xplI4FcNAfq72PIfM7ZyDLgXW7WdQZAEtz2UK8ipYz4QiYF8dBYgOOqAK65zL9tsNupGkc5i0UegAbYoCg/I7Tv8MUaxb1MUDQa/NKdJy6+w2KqwAriuQo2R1kFEn67QccFwSGVqrjQ4B0EBid0EGgLc1BR2BasjDeIlFOJAExgIlbxWH/cS5xajBRn9JhVYBjY/x+i4P6AZK4OkgHgWYwEQNE1amDlB5MOgg0AYeOAaLfD4fdsXgx4y3642ighLTwuZJQ6UlaDSieGRRCsRzhWMQzk9BIHIjSVoBV59+jAPtksZsk/fYDyoNAm5QeS1F9iRUDcJLcUGoAPfoBwt4IcwPHSYvDvIW6foCIcxD7QXXgMMWaJYH9ADEo3YF6T3bUxwCW+n6SROMCSFYXoLAKMDcWkDRKDyYdBJohjhigl+Pgq9NskxCHia3OACTAZGFIuBfxxhB9jMMUaxaFo4GG7WVOvPmdbPbRPzNRac9j5icNRNdcqLIkcycEDvo0fhV33GT6ak5D+SJRNsGujMLz7BdHQcjt6y9fKF9DRAADngCt91/8bLuRO4Rhnx9Q5k+SzgAIWsuwwm9+PmBg6TcSLctVcl07jtwlCnL2+6eXZUHQ9RFzO6zmcs70qui0Zw4e+2ZJ6QNFAwaW3hg9u1q0c203ev7wbp443/YmEKG+Mzc5NO0BgtH0jH25xVVZbvfwOYmWJRJkyAz3juNzOGfgcd/scsm6Ni7WomwVLALONgCi89k5s5sHD50xK9GiWIHaLo3x/L4x4J88+k3j+mEzYXbtgATgVAMIeDJKduQV/c1kEp6kUv41mHXX3uY5WsuHzf455R2saxUWzk5dD0DCfSSv+C72eItvSdrGdRDi00ulnt81ykBF8duBMYVTADKzvlEqGgB9Nihr0ns5uV+fDVAyBafRYQj94JmbtZMfn/bNLT/GHteURIvUhSNutMuVvbNo1BJ/du68W/qd8oOgL9pLvH/YO9l16Mx2MD6JlFWVTAn1AETiZE7+grbMQWWViZRDKQzSj7bO0k9e+Kjz1vENMtMzM0Sufm8A7ZmDx+7OyZ0/k4R2fYJkSCwdvlzP6/tzjdKCnb5JJWNANDQRYig3AE0f+G5uSVW+y5Xt6Da9KrTmc5UZpy9+6rtl3G5jyIDpV9/2q7q+MgMgXW8aMvSWo4OzJqcV35NOf5b7fw9ON64bvsc/fVQhAztVXVpZwFU04v6qQVlT3kevp0MTymcALiVaiC60Dy5M9G7b/5+uAfQ9VddUumMIAIyvfHuKkNomEIf0BBThPytEPpP2MBkrDu6c/RciiIrpO+YT0TMAQnbdxh+RUYhX3WAAvzY0ufbg9pvej/tyFlBuAF1UVL7zTUj6MQijuwmE8P9ZIcyZbQR6bOx1Z57fsmVRtwGbadP2uPy67z4GHgcwyB4pepfQsywG3mBQ7YGGGXvivkwMJMwAgCs3vVNvv49BdQCGAH1mAAEAL7sDvjWNjXMvRjpvyuzthUZA1DNwbdOGPjEAwiGS/Ni+XZVb4y4+DhJqAF1MmLkrjzmwHoS7qVtcEr8BEPBnFrT0wI7Kg1bOn1jZcBuYnwMwzl4D4BZmrD2wu/JVdsAcGEcYQBcTKhvKSRqbmHD7lXfiMoBWYlp9YHflL2O90V3VAkJUC5alAS6B8K9fZn/yVNNr8ztjL8te1O0atto/QxJ+CgKTxEutHte/c5idsSbMeOcugJ4G0ehQx6PQweCnvQFvfWPj1C/jFBsAMGnmrmIiuYkZi2I43WCIF3W37+G9b918IVymiqrDbu/loQtBGAohX2r8XYEtskdDmQEUr/HtAxD8JM8hCLn0zOPeP4XKX3bH6x7vx4MfANEaXI0PosHAfwspHzqwe3aLDSL3YmJlw210tVowecobLPBQpOqHCDTtjvN/z+D1uLI9DgB+sXFbwQ/iFtgESgyACFS0yudD6I6n30ghV5xd7z0V6tzyGbuH6hR4BMAPAWhhLtFE4GUHGma9ZpPIYTFXLfBxZlp7IEqAN2X++XlC8AYAU3sc2te4LV/JiKEaA6iDKOr0RXouvJ0Jz/rd7vUfrQvdMTNh5q6JTMYmYswLevtzAI95Ap5nGxunKus+BcJWC20grnP5PT+LJM+UOz4cLwiPAuGqFNrfuC1vcuhj9qLMAIo7Os1MDDjDzGvO1HtfCZdhwoydC0hgIYNb2XA9d2j31z60UVTLTJy+4xYQvk1E5wyBlw/tqGwLl3f6N86WsKatZeJ7EN6bIZUNoIu/QNDS00+4D/SZUAq56fYzOT6h14CwFIA3+hnqDEDhEjGWcs+FwXtKVna+LA3fmtZnBkXsvHEqVyP7f4HmehTgrETLEwqVO4daTToR36vprmMjajuXUlUkl+ksqA5i2oIPF3kv5xwF+CdOVT6gdNewmFMOM/+keGTnuyNqO2YrkzdGpi/46Lap757bC2ALgJGJlica6p4HiPt8ngzGWyNqOn7l0wMPnXtyYNhOlUQw+c4LN5KQPybC3GvfK7LwuRPUIeuALWMsQQC+4wloE6kKU3hLH0w5joFp37owW+j8fwC5ex6L/LGDDgZZisKdY53xVLBVGJh43agOxzxIygI1ILhDzvMTkRL1TqR250h1VYDNLk76ZY69JcYOC1wXVWlmP7+VasMGkq0KuIYQ5JxWAZlw2ha0KhXGAw6aGWQNlg6S3dQqYdztT0T642rhdlcBxPH3C4za4J8EAC0rXe/FUw6bUhh1+2MqrwIcskqYdYg4ZtlL6/1TQXhGgOcCQOkGXwOkWNG8St8eU4HCYiztnGdwktcDcMTBlNCUbWwvZoiHQdRzMGYmEb9dVh/4DTRjVVO1x9qTuYLMrnp/hV6BntWdU+zDOfWoRQhkWvay5zBYtnfUAmIZMWWELRK8CIb4Vlm9/3kfXE+cqo04gTPozOBGPGB6H5Rr2Xq4/P4YA9jdCgBxVA9wax300wM672ZGHUD5Jkv2AFjuhv/usnraEOjU/+3EOnREPKNXDUCOC/bCoXAwyN4kouxAM/rpzgWnMzoPMGMzALPKDyabGPUut3F4zJPGP1Jd+HslicA9k7CQQpyvimQYDAqdwlC2wXfDyKc7tjH49wyU2yD4SBD/qswdOFBWb4R+gkeI8L16vRLM9RYqImlbAT39Z+mm9hJp0HoIfIf65hbeQMxbyp4K/ImYlx9f7drfdSBsMzBkr16EyWEJIGlbAV03LP8ZZGbI9h+RoLUABtp8lV4Q8HUQ7Rn7VOC3AaGveH8lPojUEdQ92Itc8Fcv1VlDErcCIEZu7FwygPhREOUp/gYJBhZpMjB/TD02egVF1pmVMWE7F5w1gUIPYK+GeLjrb4l4XvScfcpAMB7zFboPuc752wD0GKCy2r6nq7/9MQi0GSaj19h7opBeUeErcn8CwvnuAV6PADBUoBgiSdEfDcBSlM/Rk8NgN432FXt9EHQ6ooJDtgxCJEU49KHQ6P0AscK2R6NBZetc0lnkdrMQzaHa9t37BxAxqcKhHsBk6muRYzEWDXn+Am0YBP01shWnmAdIOu3HAWuU5SvUr4fAvkTLEg11VQDbmxwPIdNX4BoPDbsTLUokkrYVYAOtYDxOQD2APplODoLHl++aLHU09En5NqAwBjAR2VtJsXOZCBt0cpc317ofaVrpXpWV7R7HwGIA9s81ILgC+a4Z0kPK1v6zQtKOBsaAn4FfSAqUNtW4a4/W4IuuA433wt9c6/qFx+MaB/AGAHYv4UKBYXqlzKBdNpcbN8nbCrB27TdI0JSWGs/iE9WZYaeTH3oQbU217lqpyQkA2bt6FwGBofoMI1Nsh4OiWIVTwxLxmXk3M6pbVnrfsnLW+9WeJgBVZRv9M2FgEwDbJqEY2dosEtQgvjCmwwExmFOnh8fLKQCPtNR4f8lxXLmpxtVAwKzSemMhMTYCfL0dwgWGiJlCQ6P+qTEJgMuOMmMl4RZoM23MXKt5vWNbqr2vxKP8Lhjgplpt62WfdgMTanFlWZq4kQPFtECOdhhAux3lxUp/MQAfmJ9lV8foEzUZG5rutz2IQ+s6fNlUq28gtz4awLOItDegSeQAMck/TD/JRLYYVSwkuwFIgLZKwriWmoylJ5ZlfdrXFzy2HBePr9KXQpMTQNgWb3nspfLAcHGBgY/tkM8qSWsA5OPDkNqUlmpP1ckV3hOqr3+8xn3keK2+gEB3gnEknrLYLUYH8t2fM+GsXfKZJRkN4DAzqpofH7gk3ilddnBslfZak1+vIKbvATgfazms88hAngYQTtkoXlSSyQDOgPj7RwtyJhzdnJPQFbZ7wusgj63WXnH79FJi1AFR5hGEK0cXhf58PRM6TtssYliULRU7bknbJwTEsljSJQa/oGty/aEXhjtmd49IjHoCI3Thrwfo7xBDxyUxGo+t1r/WB6L1Ql1XMLFVd+0H0/MBn3vU0Z8PrU0W5QNAyxqcOr7K9Q8AVzJgfcIpcd8MToVAmQGwpBcsZP8vSFlxZHP2/U0vO2sxKCscX+Xa1bxKv5mJqgAyrVRmEXalVLtRul/A+MVtLzHh7ghZdjJR9dGfZcc2TdvBlD0Hj/gi8CMmrEXEqpBfveI91KDUAIhA5UvaljGjFkDuV0d4H4OePLY557dO2EWjLyl/CkMNGOsA/gG6LxvrB+Gn7k695tA6+FTJk5AdQ8oegEcPXKwgKXIA4+Thnw9vUi5EgqmoQ47fZSyA4CIp+bxg1x+PrUGrajkctWVMGvUkUz9Amj4gbQApTtoAUpy0AaQ4aQNIcdIGkOKkDSDFSRtAipM2gBQnbQApzv8DbecMDkmQRo0AAAAASUVORK5CYII=";
            }

            // The logo is always written, even when it is just the stored value read back, so the
            // key exists after any save.
            _componentContext.Config.SetConfig(
                this.GetCode(),
                logoConfigKey,
                submittedLogo)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();

            // This success is returned only if all three writes finished. Any exception from a
            // write passes out to the caller, because this method has no catch.
            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        /// <summary>
        /// These are the seed rows the InstallData phase inserts, given as pairs of collection name
        /// and rows. Each row is a column-to-value dictionary. The scope rows are keyed by Slug.
        /// The form rows take their HTML from the three form content classes.
        /// </summary>
        public static readonly List<(string SchemaName, List<Dictionary<string, object>> Data)> OAuth2InstallData =
        [
            (SchemaName: "OBROVIK_PROVIDER_OAUTH2_SCOPES",
                Data:
                [
                    new() { { "Slug", "OpenID" }, { "Title", "OpenID" }, { "Description", "OpenID" }, { "Icon", "fa-circle" } },
                    new() { { "Slug", "Profile" }, { "Title", "View and edit your Profile Data" }, { "Description", "View and edit your Profile Data" }, { "Icon", "fa-circle" } },
                    new() { { "Slug", "Email" }, { "Title", "View your email address" }, { "Description", "View your email address" }, { "Icon", "fa-circle" } },
                    new() { { "Slug", "Phone" }, { "Title", "View and edit your phone" }, { "Description", "View and edit your phone" }, { "Icon", "fa-circle" } },
                    new() { { "Slug", "Address" }, { "Title", "View and edit your address" }, { "Description", "View and edit your address" }, { "Icon", "fa-circle" } },
                    new() { { "Slug", "Roles" }, { "Title", "View your roles" }, { "Description", "View your roles" }, { "Icon", "fa-circle" } },
                    new() { { "Slug", "Is_Root" }, { "Title", "View root status" }, { "Description", "View whether the user is a root user" }, { "Icon", "fa-circle" } },
                    new() { { "Slug", "Is_Verified" }, { "Title", "View verification status" }, { "Description", "View whether the user email is verified" }, { "Icon", "fa-circle" } },
                    new() { { "Slug", "Offline_Access" }, { "Title", "Offline access" }, { "Description", "Maintain access when you are not actively using the application" }, { "Icon", "fa-circle" } }
                ]),

            (SchemaName: "OBROVIK_PROVIDER_OAUTH2_FORMS",
                Data:
                [
                    new() { { "Name", "OAuth2LoginForm" }, { "Description", "OAuth2LoginForm" }, { "Content", OAuth2LoginFormHTML.HTMLContent } },
                    new() { { "Name", "OAuth2SignupForm" }, { "Description", "OAuth2SignupForm" }, { "Content", OAuth2SignUpFormHTML.HTMLContent } },
                    new() { { "Name", "OAuth2ConsentForm" }, { "Description", "OAuth2ConsentForm" }, { "Content", OAuth2ConsentFormHTML.HTMLContent } }
                ])
        ];

        /// <summary>
        /// The host calls this once per phase. PreInstall only reports success. InstallSchema
        /// creates the collections. InstallData registers the collections, inserts the seed rows
        /// and resets the display name and logo. Any other phase reports the component as
        /// installed. An exception in any phase becomes a generic error that carries the exception
        /// message.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user = null)
        {
            try
            {
                // Both the schema and data phases walk this same order. These are installation
                // file names, each read through the instance context's Storage.
                var orderedSchemaNames = new List<string>
                {
                    "OBROVIK_PROVIDER_OAUTH2_CLIENTS.json",
                    "OBROVIK_PROVIDER_OAUTH2_SCOPES.json",
                    "OBROVIK_PROVIDER_OAUTH2_FORMS.json",
                    "OBROVIK_PROVIDER_OAUTH2_SESSIONS.json"
                };

                var code = this.GetCode();

                if (phase == OBROVIKInstallationPhase.PreInstall)
                {
                    return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
                }

                else if (phase == OBROVIKInstallationPhase.Schema)
                {
                    // Each definition file is read through the injected context, but the action is
                    // run through the componentContext argument. The first failing result is
                    // returned as it is, and collections created before it are left in place.
                    foreach (var schemaName in orderedSchemaNames)
                    {
                        var action = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                            Data = new CreateCollectionUsingDefinitionFileObjectModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(schemaName)
                            }
                        };

                        // The result is awaited before the next file, so a later collection is
                        // never created until the earlier one has succeeded.
                        var result = await componentContext.Actions.RunAction(action);

                        if (!result.Success)
                        {
                            return result;
                        }
                    }

                    return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
                }

                else if (phase == OBROVIKInstallationPhase.Data)
                {
                    // The same definition files are sent again, this time to register collection
                    // information rather than to create storage. This phase assumes InstallSchema
                    // has already run.
                    foreach (var schemaName in orderedSchemaNames)
                    {
                        var action = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                            Data = new InsertCollectionInformationModel
                            {
                                CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(schemaName)
                            }
                        };

                        var insertResult = await componentContext.Actions.RunAction(action);

                        if (!insertResult.Success)
                        {
                            return insertResult;
                        }
                    }

                    // The installing user's Id may be a Guid or any value whose text parses as
                    // one. For example, "Id" = 42 does not parse and stays Guid.Empty, which is
                    // then stamped on every seeded row.
                    Guid userId = Guid.Empty;
                    if (user != null && user.TryGetValue("Id", out var userIdObj) && userIdObj != null)
                    {
                        if (userIdObj is Guid g)
                        {
                            userId = g;
                        }
                        else if (Guid.TryParse(userIdObj.ToString(), out var parsed))
                        {
                            userId = parsed;
                        }
                    }

                    // The seed lists are inserted in their declared order, scopes first and then
                    // forms. The first failure stops the phase, and earlier inserts are kept.
                    foreach (var (schemaName, records) in OAuth2InstallData)
                    {
                        var insertAction = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().InsertMultipleRecords,
                            Data = new InsertMutipleRecordsModel
                            {
                                Collection = schemaName,
                                Data = records,
                                UserId = userId
                            }
                        };
                        var insertResult = await componentContext.Actions.RunAction(insertAction);
                        if (!insertResult.Success) return insertResult;
                    }

                    // These writes reset the display name and logo to the built-in defaults on
                    // every data install, replacing any values saved before.
                    var oauth2Config = OBROVIKConfiguration.Get()
                        .Provider()
                        .OAuth2();

                    await componentContext.Config.SetConfig(
                        this.GetCode(),
                        oauth2Config.OAuth2ProviderDisplayName,
                        "Dorravel Workspace")
                        .ConfigureAwait(false);

                    await componentContext.Config.SetConfig(
                        this.GetCode(),
                        oauth2Config.OAuth2ProviderLogo,
                        "data:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAIAAAACACAYAAADDPmHLAAAACXBIWXMAAAIVAAACFQEa0KbfAAAAGXRFWHRTb2Z0d2FyZQB3d3cuaW5rc2NhcGUub3Jnm+48GgAAEOFJREFUeJztnXlwVMedx7+/fm8OIQ5JgG4ZAxIgLMAcAWSwwcFVMTZJ1rWgPSrZVOyNYZ3YYIOEOGwsG9sCe0nWRxKytmvLqWw5kGzVJsHe1HqT+AAEFoeBcEkWYBAYg+ULLGlmXv/2DxAeSXO8N/PU80YzH6lLo3n9+v3m/X7z6193v+4mZkaa1EUkWoA0iSVtAClO2gBSnLQBpDhpA0hx0gaQ4qQNIMVJG0CKkzaAFCdtACmOrvqCRESF1z06jxnThZCdDLGz9eS6HarlcAJly/2TNYgbCGiXrDUc24RW1TKQyrGAkpKHyyTo1yBM7naAsY+JVp39oO6PyoRJIGMeNO4UROsBvjHo7QAI/+ER2rL3nsZlVbIoM4CSkrocicBeEEZEyPY/kozl5049eViJUIoZU+2fIaTYAGBOhGxvFgzWbvvzOgRUyKQsBjDI/yATj2CE+pFglmCWt5Okg4Ula1/JG7UmT5Vsfc34GpSNW2FsFVLsRGTlA8Ccs5/Je1XIBagMAplvBzO+SjIoMYBrSQDyu7qfjxWUrKkuK3vAo0xGm5mwDHnjVhgvSGn8FcBCEAgERE2Cv6tKRmUGQOAiQOKrxL1SD58wBDA2XuoYcLigeOVCVXLaQcUPMXBstVzndxnNINwHgsuU4q8mIoxRJauyVoBkKUAhDvQKQXq9MQrA1oLi2l2S8dD51nrHthimLYbr8iD5fR7AjxJQEEdRGbYJFQWF/QDB7j8ogRHNM1zNM0OQfKewZOWL+fnVmerkNse4lYFbL2XJQyywGUQFoCtf5ZiTItQaQDd3L4OSmR8JhiTJxj2syddp2mKXOtkjM7YWkwDxOoAxUV28w1BmAFfU/pXSQ3qDXqlHoHg1EXBz3rnMf1Ile3TkPQDMBatmYwFFKGwFGCFcfy83j1DVQWh/gG8rkz0KBCq0EuQ5yQCUBYHcO7i7dsRCIdfyE1AUr0xplI4FcNAfq72PIfM7ZyDLgXW7WdQZAEtz2UK8ipYz4QiYF8dBYgOOqAK65zL9tsNupGkc5i0UegAbYoCg/I7Tv8MUaxb1MUDQa/NKdJy6+w2KqwAriuQo2R1kFEn67QccFwSGVqrjQ4B0EBid0EGgLc1BR2BasjDeIlFOJAExgIlbxWH/cS5xajBRn9JhVYBjY/x+i4P6AZK4OkgHgWYwEQNE1amDlB5MOgg0AYeOAaLfD4fdsXgx4y3642ighLTwuZJQ6UlaDSieGRRCsRzhWMQzk9BIHIjSVoBV59+jAPtksZsk/fYDyoNAm5QeS1F9iRUDcJLcUGoAPfoBwt4IcwPHSYvDvIW6foCIcxD7QXXgMMWaJYH9ADEo3YF6T3bUxwCW+n6SROMCSFYXoLAKMDcWkDRKDyYdBJohjhigl+Pgq9NskxCHia3OACTAZGFIuBfxxhB9jMMUaxaFo4GG7WVOvPmdbPbRPzNRac9j5icNRNdcqLIkcycEDvo0fhV33GT6ak5D+SJRNsGujMLz7BdHQcjt6y9fKF9DRAADngCt91/8bLuRO4Rhnx9Q5k+SzgAIWsuwwm9+PmBg6TcSLctVcl07jtwlCnL2+6eXZUHQ9RFzO6zmcs70qui0Zw4e+2ZJ6QNFAwaW3hg9u1q0c203ev7wbp443/YmEKG+Mzc5NO0BgtH0jH25xVVZbvfwOYmWJRJkyAz3juNzOGfgcd/scsm6Ni7WomwVLALONgCi89k5s5sHD50xK9GiWIHaLo3x/L4x4J88+k3j+mEzYXbtgATgVAMIeDJKduQV/c1kEp6kUv41mHXX3uY5WsuHzf455R2saxUWzk5dD0DCfSSv+C72eItvSdrGdRDi00ulnt81ykBF8duBMYVTADKzvlEqGgB9Nihr0ns5uV+fDVAyBafRYQj94JmbtZMfn/bNLT/GHteURIvUhSNutMuVvbNo1BJ/du68W/qd8oOgL9pLvH/YO9l16Mx2MD6JlFWVTAn1AETiZE7+grbMQWWViZRDKQzSj7bO0k9e+Kjz1vENMtMzM0Sufm8A7ZmDx+7OyZ0/k4R2fYJkSCwdvlzP6/tzjdKCnb5JJWNANDQRYig3AE0f+G5uSVW+y5Xt6Da9KrTmc5UZpy9+6rtl3G5jyIDpV9/2q7q+MgMgXW8aMvSWo4OzJqcV35NOf5b7fw9ON64bvsc/fVQhAztVXVpZwFU04v6qQVlT3kevp0MTymcALiVaiC60Dy5M9G7b/5+uAfQ9VddUumMIAIyvfHuKkNomEIf0BBThPytEPpP2MBkrDu6c/RciiIrpO+YT0TMAQnbdxh+RUYhX3WAAvzY0ufbg9pvej/tyFlBuAF1UVL7zTUj6MQijuwmE8P9ZIcyZbQR6bOx1Z57fsmVRtwGbadP2uPy67z4GHgcwyB4pepfQsywG3mBQ7YGGGXvivkwMJMwAgCs3vVNvv49BdQCGAH1mAAEAL7sDvjWNjXMvRjpvyuzthUZA1DNwbdOGPjEAwiGS/Ni+XZVb4y4+DhJqAF1MmLkrjzmwHoS7qVtcEr8BEPBnFrT0wI7Kg1bOn1jZcBuYnwMwzl4D4BZmrD2wu/JVdsAcGEcYQBcTKhvKSRqbmHD7lXfiMoBWYlp9YHflL2O90V3VAkJUC5alAS6B8K9fZn/yVNNr8ztjL8te1O0atto/QxJ+CgKTxEutHte/c5idsSbMeOcugJ4G0ehQx6PQweCnvQFvfWPj1C/jFBsAMGnmrmIiuYkZi2I43WCIF3W37+G9b918IVymiqrDbu/loQtBGAohX2r8XYEtskdDmQEUr/HtAxD8JM8hCLn0zOPeP4XKX3bH6x7vx4MfANEaXI0PosHAfwspHzqwe3aLDSL3YmJlw210tVowecobLPBQpOqHCDTtjvN/z+D1uLI9DgB+sXFbwQ/iFtgESgyACFS0yudD6I6n30ghV5xd7z0V6tzyGbuH6hR4BMAPAWhhLtFE4GUHGma9ZpPIYTFXLfBxZlp7IEqAN2X++XlC8AYAU3sc2te4LV/JiKEaA6iDKOr0RXouvJ0Jz/rd7vUfrQvdMTNh5q6JTMYmYswLevtzAI95Ap5nGxunKus+BcJWC20grnP5PT+LJM+UOz4cLwiPAuGqFNrfuC1vcuhj9qLMAIo7Os1MDDjDzGvO1HtfCZdhwoydC0hgIYNb2XA9d2j31z60UVTLTJy+4xYQvk1E5wyBlw/tqGwLl3f6N86WsKatZeJ7EN6bIZUNoIu/QNDS00+4D/SZUAq56fYzOT6h14CwFIA3+hnqDEDhEjGWcs+FwXtKVna+LA3fmtZnBkXsvHEqVyP7f4HmehTgrETLEwqVO4daTToR36vprmMjajuXUlUkl+ksqA5i2oIPF3kv5xwF+CdOVT6gdNewmFMOM/+keGTnuyNqO2YrkzdGpi/46Lap757bC2ALgJGJlica6p4HiPt8ngzGWyNqOn7l0wMPnXtyYNhOlUQw+c4LN5KQPybC3GvfK7LwuRPUIeuALWMsQQC+4wloE6kKU3hLH0w5joFp37owW+j8fwC5ex6L/LGDDgZZisKdY53xVLBVGJh43agOxzxIygI1ILhDzvMTkRL1TqR250h1VYDNLk76ZY69JcYOC1wXVWlmP7+VasMGkq0KuIYQ5JxWAZlw2ha0KhXGAw6aGWQNlg6S3dQqYdztT0T642rhdlcBxPH3C4za4J8EAC0rXe/FUw6bUhh1+2MqrwIcskqYdYg4ZtlL6/1TQXhGgOcCQOkGXwOkWNG8St8eU4HCYiztnGdwktcDcMTBlNCUbWwvZoiHQdRzMGYmEb9dVh/4DTRjVVO1x9qTuYLMrnp/hV6BntWdU+zDOfWoRQhkWvay5zBYtnfUAmIZMWWELRK8CIb4Vlm9/3kfXE+cqo04gTPozOBGPGB6H5Rr2Xq4/P4YA9jdCgBxVA9wax300wM672ZGHUD5Jkv2AFjuhv/usnraEOjU/+3EOnREPKNXDUCOC/bCoXAwyN4kouxAM/rpzgWnMzoPMGMzALPKDyabGPUut3F4zJPGP1Jd+HslicA9k7CQQpyvimQYDAqdwlC2wXfDyKc7tjH49wyU2yD4SBD/qswdOFBWb4R+gkeI8L16vRLM9RYqImlbAT39Z+mm9hJp0HoIfIf65hbeQMxbyp4K/ImYlx9f7drfdSBsMzBkr16EyWEJIGlbAV03LP8ZZGbI9h+RoLUABtp8lV4Q8HUQ7Rn7VOC3AaGveH8lPojUEdQ92Itc8Fcv1VlDErcCIEZu7FwygPhREOUp/gYJBhZpMjB/TD02egVF1pmVMWE7F5w1gUIPYK+GeLjrb4l4XvScfcpAMB7zFboPuc752wD0GKCy2r6nq7/9MQi0GSaj19h7opBeUeErcn8CwvnuAV6PADBUoBgiSdEfDcBSlM/Rk8NgN432FXt9EHQ6ooJDtgxCJEU49KHQ6P0AscK2R6NBZetc0lnkdrMQzaHa9t37BxAxqcKhHsBk6muRYzEWDXn+Am0YBP01shWnmAdIOu3HAWuU5SvUr4fAvkTLEg11VQDbmxwPIdNX4BoPDbsTLUokkrYVYAOtYDxOQD2APplODoLHl++aLHU09En5NqAwBjAR2VtJsXOZCBt0cpc317ofaVrpXpWV7R7HwGIA9s81ILgC+a4Z0kPK1v6zQtKOBsaAn4FfSAqUNtW4a4/W4IuuA433wt9c6/qFx+MaB/AGAHYv4UKBYXqlzKBdNpcbN8nbCrB27TdI0JSWGs/iE9WZYaeTH3oQbU217lqpyQkA2bt6FwGBofoMI1Nsh4OiWIVTwxLxmXk3M6pbVnrfsnLW+9WeJgBVZRv9M2FgEwDbJqEY2dosEtQgvjCmwwExmFOnh8fLKQCPtNR4f8lxXLmpxtVAwKzSemMhMTYCfL0dwgWGiJlCQ6P+qTEJgMuOMmMl4RZoM23MXKt5vWNbqr2vxKP8Lhjgplpt62WfdgMTanFlWZq4kQPFtECOdhhAux3lxUp/MQAfmJ9lV8foEzUZG5rutz2IQ+s6fNlUq28gtz4awLOItDegSeQAMck/TD/JRLYYVSwkuwFIgLZKwriWmoylJ5ZlfdrXFzy2HBePr9KXQpMTQNgWb3nspfLAcHGBgY/tkM8qSWsA5OPDkNqUlmpP1ckV3hOqr3+8xn3keK2+gEB3gnEknrLYLUYH8t2fM+GsXfKZJRkN4DAzqpofH7gk3ilddnBslfZak1+vIKbvATgfazms88hAngYQTtkoXlSSyQDOgPj7RwtyJhzdnJPQFbZ7wusgj63WXnH79FJi1AFR5hGEK0cXhf58PRM6TtssYliULRU7bknbJwTEsljSJQa/oGty/aEXhjtmd49IjHoCI3Thrwfo7xBDxyUxGo+t1r/WB6L1Ql1XMLFVd+0H0/MBn3vU0Z8PrU0W5QNAyxqcOr7K9Q8AVzJgfcIpcd8MToVAmQGwpBcsZP8vSFlxZHP2/U0vO2sxKCscX+Xa1bxKv5mJqgAyrVRmEXalVLtRul/A+MVtLzHh7ghZdjJR9dGfZcc2TdvBlD0Hj/gi8CMmrEXEqpBfveI91KDUAIhA5UvaljGjFkDuV0d4H4OePLY557dO2EWjLyl/CkMNGOsA/gG6LxvrB+Gn7k695tA6+FTJk5AdQ8oegEcPXKwgKXIA4+Thnw9vUi5EgqmoQ47fZSyA4CIp+bxg1x+PrUGrajkctWVMGvUkUz9Amj4gbQApTtoAUpy0AaQ4aQNIcdIGkOKkDSDFSRtAipM2gBQnbQApzv8DbecMDkmQRo0AAAAASUVORK5CYII=")
                        .ConfigureAwait(false);

                    // This result is reached only after all registrations, seed inserts and both
                    // configuration writes have succeeded.
                    return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
                }

                // Any phase not tested above, including a final phase, gets this plain success
                // with no work done.
                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();

            }
            catch (Exception ex)
            {
                // The message is built from the exception text only. The phase's partial work is
                // not undone.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
            }
        }

        /// <summary>
        /// This upgrade step ignores both version arguments and runs the same check every time.
        /// Because it adds the column only when it is absent, running it more than once does not
        /// change the result.
        /// </summary>
        public override async Task<APIResult> InstallUpdate(IComponentContext componentContext, string? currentVersion = null, string? targetVersion = null)
        {
            try
            {
                // Adds the ActionList column to the scopes collection when it is missing.
                const string scopesCollection = "OBROVIK_PROVIDER_OAUTH2_SCOPES";
                // The column name is compared case-insensitively below, so an existing
                // "actionlist" counts as present.
                const string actionListAttribute = "ActionList";

                // This asks the database provider for the scopes collection's current columns, and
                // the answer decides whether an add is needed.
                var attributes = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                {
                    Action = Actions.Get().Provider().Database().GetCollectionAttributes,
                    Data = new GetCollectionAttributesModel
                    {
                        Collection = scopesCollection
                    }
                });

                // A failed lookup, or data that is not a List of AttributeInfo, counts as "no
                // ActionList". The add below is then tried, and its own result decides the
                // outcome.
                var hasActionList = attributes.Success
                    && attributes.Data is List<AttributeInfo> attrs
                    && attrs.Any(a => string.Equals(a.Name, actionListAttribute, StringComparison.OrdinalIgnoreCase));

                if (!hasActionList)
                {
                    // The column is added as a long text column, holding the space separated
                    // action names, with no default value given for
                    // existing scope rows.
                    var addResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().AddAttribute,
                        Data = new AddAttributeModel
                        {
                            Collection = scopesCollection,
                            AttributeInfo = new AttributeInfo
                            {
                                Name = actionListAttribute,
                                Datatype = AttributeDataType.LongText
                            }
                        }
                    });

                    // The add outcome and its error code are written to the console whether it
                    // succeeded or not.
                    Console.WriteLine($"[OAuth2][InstallUpdate] {scopesCollection}.{actionListAttribute} added: {addResult.Success} {addResult.ErrorCode}");

                    if (!addResult.Success)
                    {
                        return addResult;
                    }
                }

                // Success is reported both when the column already existed and when it was just
                // added.
                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                // Exceptions are logged and turned into a generic error carrying the message, so
                // the host receives a result instead of an exception.
                Console.WriteLine($"[OAuth2][InstallUpdate] failed: {ex.Message}");
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// This mirrors Install. PreUnInstall only reports success. UnInstallData deletes
        /// collection information. UnInstallSchema deletes the collections themselves. Other phases
        /// just report the component as uninstalled. Each loop stops at the first failure and
        /// leaves the remaining collections untouched.
        /// </summary>
        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                // These are plain collection names, in the same order as the install file list.
                // The ".json" file names are not used here.
                var orderedCollections = new List<string>
                {
                    "OBROVIK_PROVIDER_OAUTH2_CLIENTS",
                    "OBROVIK_PROVIDER_OAUTH2_SCOPES",
                    "OBROVIK_PROVIDER_OAUTH2_FORMS",
                    "OBROVIK_PROVIDER_OAUTH2_SESSIONS"
                };

                var code = this.GetCode();

                if (phase == OBROVIKUnInstallationPhase.PreUninstall)
                {
                    return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
                }

                else if (phase == OBROVIKUnInstallationPhase.Data)
                {
                    // Information is deleted under this provider's code. A failure on, say, the
                    // scopes entry leaves the forms and sessions entries in place.
                    foreach (var collection in orderedCollections)
                    {
                        var action = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                            Data = new DeleteCollectionInformationModel
                            {
                                Code = code,
                                CollectionName = collection
                            }
                        };

                        var result = await componentContext.Actions.RunAction(action);

                        if (!result.Success)
                        {
                            return result;
                        }
                    }

                    return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
                }

                else if (phase == OBROVIKUnInstallationPhase.Schema)
                {
                    // The schema phase deletes the collections in the same order. It does not
                    // check whether the data phase ran before it.
                    foreach (var collection in orderedCollections)
                    {
                        var action = new TalteRexComponentActionRequest
                        {
                            Action = Actions.Get().Provider().Database().DeleteCollection,
                            Data = new DeleteCollectionModel
                            {
                                Collection = collection
                            }
                        };

                        var result = await componentContext.Actions.RunAction(action);

                        if (!result.Success)
                        {
                            return result;
                        }
                    }

                    return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
                }

                return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Both dependencies are required. A null for either throws InvalidOperationException at
        /// construction, so later members never need to null-check these fields.
        /// </summary>
        public OAuth2Provider(IComponentContext componentContext,
            IHttpContextAccessor httpContextAccessor)
        {
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in OAuth2Provider");
            _httpContextAccessor = httpContextAccessor ?? throw new InvalidOperationException("IHttpContextAccessor must be provided via factory in OAuth2Provider");
        }

        /// <summary>
        /// This is the single gateway to the plugin. It keeps only registered plugins that
        /// implement IOAuth2ProviderPlugin. It prefers the configured default plugin when that is
        /// an OAuth2 plugin, and otherwise uses the first match. Any exception, whether from the
        /// lookup or from the passed function, is logged and returned as PLUGIN_NOT_FOUND with the
        /// message "Plugin call failed".
        /// </summary>
        public async Task<APIResult> CallPlugin(Func<IOAuth2ProviderPlugin, Task<APIResult>> func)
        {
            try
            {
                var plugins = _componentContext.GetProviderPlugins()
                    .OfType<IOAuth2ProviderPlugin>()
                    .ToList();

                if (!plugins.Any())
                {
                    return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
                }

                // A default plugin of another type gives null from the cast, so the fallback to
                // the first OAuth2 plugin also covers a misconfigured default.
                var selectedPlugin = _componentContext.GetProviderDefaultPlugin() as IOAuth2ProviderPlugin
                                     ?? plugins.First();

                if (selectedPlugin == null)
                {
                    return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
                }

                // The plugin's own APIResult is returned unchanged. Only exceptions are rewritten
                // by the catch below.
                return await func.Invoke(selectedPlugin);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Error] {ex}");
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult("Plugin call failed");
            }
        }

        public async Task<APIResult> GetOpenIdConfiguration()
        {
            return await CallPlugin(async plugin =>
            {
                return await plugin.GetOpenIdConfiguration();
            });
        }

        /// <summary>
        /// The plugin answers synchronously here, so its result is wrapped in a completed task to
        /// fit CallPlugin's signature.
        /// </summary>
        public async Task<APIResult> GetSupportedClaims()
        {
            return await CallPlugin(plugin =>
            {
                return Task.FromResult(plugin.GetSupportedClaims());
            });
        }

        /// <summary>
        /// The request is resolved before a plugin is chosen. Resolution never returns null, so the
        /// plugin always receives an object, which may be empty.
        /// </summary>
        public async Task<APIResult> Authorize(object obj)
        {
            var request = ResolveAuthorizationRequest(obj);
            return await CallPlugin(async plugin =>
            {
                return await plugin.Authorize(request);
            });
        }

        /// <summary>
        /// This works like Authorize, but uses the token resolution rules, which test grant_type
        /// and refresh_token instead.
        /// </summary>
        public async Task<APIResult> Token(object obj)
        {
            var request = ResolveTokenRequest(obj);
            return await CallPlugin(async plugin =>
            {
                return await plugin.Token(request);
            });
        }

        /// <summary>
        /// Validation runs through the plugin first. A failed validation stops the call only when
        /// its AdditionalErrorInformation is a non-blank string, the error message. A failure with no message lets the
        /// login go ahead. The payload is resolved a second time inside ParamsValidation.
        /// </summary>
        public async Task<APIResult> Login(object obj)
        {
            var request = ResolveAuthorizationRequest(obj);

            var paramsValidationResult = await ParamsValidation(obj);

            if (!paramsValidationResult.Success)
            {
                var errorMessage = paramsValidationResult.AdditionalErrorInformation;

                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    return paramsValidationResult;
                }
            }

            return await CallPlugin(async plugin =>
            {
                return await plugin.Login(request);
            });
        }

        /// <summary>
        /// This uses the same validation gate as Login. SignUp is called only when validation
        /// passes or fails without a message string.
        /// </summary>
        public async Task<APIResult> SignUp(object obj)
        {
            var request = ResolveAuthorizationRequest(obj);

            var paramsValidationResult = await ParamsValidation(obj);
            if (!paramsValidationResult.Success)
            {
                var errorMessage = paramsValidationResult.AdditionalErrorInformation;

                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    return paramsValidationResult;
                }
            }

            return await CallPlugin(async plugin =>
            {
                return await plugin.SignUp(request);
            });
        }

        /// <summary>
        /// This uses the same validation gate as Login and SignUp, and then passes the request to
        /// the plugin's Consent.
        /// </summary>
        public async Task<APIResult> Consent(object obj)
        {
            var request = ResolveAuthorizationRequest(obj);

            var paramsValidationResult = await ParamsValidation(obj);
            if (!paramsValidationResult.Success)
            {
                var errorMessage = paramsValidationResult.AdditionalErrorInformation;

                if (!string.IsNullOrWhiteSpace(errorMessage))
                {
                    return paramsValidationResult;
                }
            }

            return await CallPlugin(async plugin =>
            {
                return await plugin.Consent(request);
            });
        }

        /// <summary>
        /// Unlike Login, SignUp and Consent, this passes the resolved request straight to the
        /// plugin, with no ParamsValidation step first.
        /// </summary>
        public async Task<APIResult> Authenticate(object obj)
        {
            var request = ResolveAuthorizationRequest(obj);
            return await CallPlugin(async plugin =>
            {
                return await plugin.Authenticate(request);
            });
        }

        /// <summary>
        /// The plugin is given no request data. Any user it returns must come from the plugin's own
        /// reading of the current request.
        /// </summary>
        public async Task<APIResult> GetUserInfo()
        {
            return await CallPlugin(async plugin =>
            {
                return await plugin.GetUserInfo();
            });
        }

        public async Task<APIResult> Logout()
        {
            return await CallPlugin(async plugin =>
            {
                return await plugin.Logout();
            });
        }

        /// <summary>
        /// A missing payload or a missing RequestedScopes value reaches the plugin as an empty
        /// string, never as null.
        /// </summary>
        public async Task<APIResult> GetUserScopes(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<OAuth2ScopeRequestModel>(obj);
            return await CallPlugin(async plugin =>
            {
                return await plugin.GetUserScopes(requestData?.RequestedScopes ?? "");
            });
        }

        /// <summary>
        /// This resolves the payload in the same way as the flow methods, so a wrapped or a flat
        /// payload is validated the same way.
        /// </summary>
        public async Task<APIResult> ParamsValidation(object obj)
        {
            var request = ResolveAuthorizationRequest(obj);
            return await CallPlugin(async plugin =>
            {
                return await plugin.ParamsValidation(request);
            });
        }

        /// <summary>
        /// This accepts two payload shapes. The first is a wrapper whose Request property holds the
        /// fields, used only if at least one key field is non-blank. Otherwise the payload itself
        /// is read as the request. For example, {Request:{client_id:"a"}} uses the inner object,
        /// while {client_id:"a"} falls through to the flat read. A payload that fits neither shape
        /// gives an empty request.
        /// </summary>
        private static OAuth2AuthorizationRequest ResolveAuthorizationRequest(object obj)
        {
            var wrappedModel = ActionHelper.DeserializeSingleValue<OAuth2AuthorizationModel>(obj);
            if (wrappedModel?.Request != null && HasAuthorizationFields(wrappedModel.Request))
            {
                return wrappedModel.Request;
            }

            return ActionHelper.DeserializeSingleValue<OAuth2AuthorizationRequest>(obj) ?? new OAuth2AuthorizationRequest();
        }

        /// <summary>
        /// A wrapped token request is used only if it has a grant_type or a refresh_token. A
        /// wrapper that holds just a code or client credentials therefore falls through to the flat
        /// read of the whole payload.
        /// </summary>
        private static OAuth2TokenRequest ResolveTokenRequest(object obj)
        {
            var wrappedModel = ActionHelper.DeserializeSingleValue<OAuth2TokenModel>(obj);
            if (wrappedModel?.Request != null)
            {
                if (!string.IsNullOrWhiteSpace(wrappedModel.Request.grant_type) ||
                    !string.IsNullOrWhiteSpace(wrappedModel.Request.refresh_token))
                {
                    return wrappedModel.Request;
                }
            }

            return ActionHelper.DeserializeSingleValue<OAuth2TokenRequest>(obj) ?? new OAuth2TokenRequest();
        }

        /// <summary>
        /// A wrapper counts as real if any one of these six fields has text, so a wrapper that sets
        /// only code_challenge is still accepted.
        /// </summary>
        private static bool HasAuthorizationFields(OAuth2AuthorizationRequest request)
        {
            return !string.IsNullOrWhiteSpace(request.client_id)
                || !string.IsNullOrWhiteSpace(request.redirect_uri)
                || !string.IsNullOrWhiteSpace(request.response_type)
                || !string.IsNullOrWhiteSpace(request.scope)
                || !string.IsNullOrWhiteSpace(request.request_token)
                || !string.IsNullOrWhiteSpace(request.code_challenge);
        }

        /// <summary>
        /// A missing payload or token is sent to the plugin as an empty string, which leaves the
        /// pass or fail decision to the plugin.
        /// </summary>
        public async Task<APIResult> VerifyJWTToken(object obj)
        {
            var requestData = ActionHelper.DeserializeSingleValue<OAuth2VerifyJWTTokenRequestModel>(obj);
            return await CallPlugin(async plugin =>
            {
                return await plugin.VerifyJWTToken(requestData?.Token ?? "");
            });
        }

        /// <summary>
        /// This asks the authentication provider for the user's roles and email status. A failed or
        /// empty answer gives no roles and "not verified". The data is turned into JSON so that its
        /// two properties can be read whatever type it comes back as.
        /// </summary>
        private async Task<(List<Guid> RoleIds, bool EmailVerified)> GetUserAccessInfoAsync(Guid userId)
        {
            var infoResult = await _componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Authentication().GetUserAccessInfo,
                Data = new GetUserAccessInfoModel { UserId = userId }
            });

            if (!infoResult.Success || infoResult.Data == null)
            {
                return (new List<Guid>(), false);
            }

            var json = JsonSerializer.SerializeToElement(infoResult.Data);
            var roleIds = new List<Guid>();

            // Only array entries whose text parses to a non-empty Guid are kept. For example,
            // ["<valid guid>", "", "x"] gives one role.
            if (json.TryGetProperty("RoleIds", out var rolesArray) && rolesArray.ValueKind == JsonValueKind.Array)
            {
                foreach (var role in rolesArray.EnumerateArray())
                {
                    if (Guid.TryParse(role.GetString(), out var roleId) && roleId != Guid.Empty)
                    {
                        roleIds.Add(roleId);
                    }
                }
            }

            // Only a JSON boolean true counts as verified. A string "true", a missing property or
            // false all give false.
            var emailVerified = json.TryGetProperty("EmailVerified", out var ev) && ev.ValueKind == JsonValueKind.True;

            return (roleIds, emailVerified);
        }

        /// <summary>
        /// This runs as an interceptor before the target action and always returns ACTION_OPEN, so
        /// it never blocks the action. Each skip below leaves the request's existing user
        /// untouched. Only a verified JWT access token that has a Sub claim replaces
        /// HttpContext.User.
        /// </summary>
        public async Task<APIResult> AttachBearerPrincipal(object obj)
        {
            var targetAction = ResolveInterceptorTargetAction(obj);

            // Sign-in flow actions are skipped. This also means the call does not reach this
            // interceptor again through its own VerifyJWTToken or AttachBearerPrincipal actions.
            if (ShouldSkipBearerAttach(targetAction))
            {
                Console.WriteLine($"[OAuth2][AttachBearerPrincipal] SKIP action='{targetAction}' (OAuth flow action)");
                return SuccessCodes.Get().Core().ACTION_OPEN.GetAPIResult();
            }

            var httpContext = _httpContextAccessor.HttpContext;
            if (httpContext == null)
            {
                Console.WriteLine($"[OAuth2][AttachBearerPrincipal] SKIP — no HttpContext");
                return SuccessCodes.Get().Core().ACTION_OPEN.GetAPIResult();
            }

            // If the user was already built by this method, it is not rebuilt, so a second
            // interception on the same request does no extra work.
            if (ActionScopeHelper.IsOAuth2Principal(httpContext.User))
            {
                Console.WriteLine($"[OAuth2][AttachBearerPrincipal] SKIP action='{targetAction}' — already OAuth2 principal");
                return SuccessCodes.Get().Core().ACTION_OPEN.GetAPIResult();
            }

            // Only the first Authorization header value is read. The "Bearer " prefix is matched
            // without regard to case.
            var authHeader = httpContext.Request.Headers.Authorization.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(authHeader) || !authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine($"[OAuth2][AttachBearerPrincipal] SKIP action='{targetAction}' — no Bearer header (PBAC will apply if authorized)");
                return SuccessCodes.Get().Core().ACTION_OPEN.GetAPIResult();
            }

            // A token with no dot cannot be a JWT, so opaque tokens are skipped without calling
            // the plugin.
            var token = authHeader.Substring("Bearer ".Length).Trim();
            if (string.IsNullOrWhiteSpace(token) || !token.Contains('.', StringComparison.Ordinal))
            {
                Console.WriteLine($"[OAuth2][AttachBearerPrincipal] SKIP action='{targetAction}' — Bearer not a JWT");
                return SuccessCodes.Get().Core().ACTION_OPEN.GetAPIResult();
            }

            // The plugin decides whether the token is valid. Because CallPlugin catches
            // exceptions, a plugin error shows up here as an unsuccessful result and a skip.
            var verifyResult = await CallPlugin(async plugin =>
            {
                return await plugin.VerifyJWTToken(token);
            });

            if (verifyResult == null || !verifyResult.Success)
            {
                Console.WriteLine($"[OAuth2][AttachBearerPrincipal] SKIP action='{targetAction}' — VerifyJWTToken failed (not OAuth access token). Message='{verifyResult?.Message}'");
                return SuccessCodes.Get().Core().ACTION_OPEN.GetAPIResult();
            }

            // The token is read here without validation, only to get its claims. This step relies
            // on the plugin's verification above having succeeded.
            JwtSecurityToken jwtToken;
            try
            {
                jwtToken = new JwtSecurityTokenHandler().ReadJwtToken(token);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[OAuth2][AttachBearerPrincipal] SKIP — ReadJwtToken failed: {ex.Message}");
                return SuccessCodes.Get().Core().ACTION_OPEN.GetAPIResult();
            }

            // A token that carries no type claim is accepted. A token whose type claim is present
            // must equal "Access", ignoring case, which stops refresh and other token types from
            // signing in a user.
            var tokenTypeClaim = jwtToken.Claims.FirstOrDefault(c => c.Type.Equals(TalteRexJWTClaims.Claims[JWTClaimTypes.TalteRexTokenType], StringComparison.OrdinalIgnoreCase))?.Value;
            if (!string.IsNullOrWhiteSpace(tokenTypeClaim))
            {
                if (!string.Equals(tokenTypeClaim, nameof(JWTTokenTypes.access_token), StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"[OAuth2][AttachBearerPrincipal] SKIP — token type '{tokenTypeClaim}' is not access_token");
                    return SuccessCodes.Get().Core().ACTION_OPEN.GetAPIResult();
                }
            }

            // The Sub claim is matched by name without regard to case. Without it there is no user
            // to attach.
            if (!jwtToken.Claims.Any(c => c.Type.Equals(nameof(JWTClaimTypes.Sub), StringComparison.OrdinalIgnoreCase)))
            {
                Console.WriteLine($"[OAuth2][AttachBearerPrincipal] SKIP — JWT has no Sub claim");
                return SuccessCodes.Get().Core().ACTION_OPEN.GetAPIResult();
            }

            // Role, IsRoot and EmailVerified claims from the token are dropped, so these three can
            // only come from the server lookup below and never from values stored in the token.
            var claims = jwtToken.Claims.ToList();
            claims.RemoveAll(c =>
                c.Type == ClaimTypes.Role ||
                c.Type == nameof(JWTClaimTypes.IsRoot) ||
                c.Type.Equals("EmailVerified", StringComparison.OrdinalIgnoreCase)
            );
            // Any Organization claim sent in the token is discarded. The only Organization claim
            // kept is the one rebuilt from "oid" below.
            claims.RemoveAll(c => c.Type == OrganizationClaim);

            // For example, an "oid" of a valid non-empty Guid adds Organization set to its
            // standard string form. A missing "oid", a non-Guid value or Guid.Empty adds nothing.
            var oauth2OrganizationId = claims.FirstOrDefault(c => string.Equals(c.Type, OAuth2OrganizationClaim, StringComparison.Ordinal))?.Value;
            if (Guid.TryParse(oauth2OrganizationId, out var organizationId) && organizationId != Guid.Empty)
            {
                claims.Add(new Claim(OrganizationClaim, organizationId.ToString()));
            }

            // If Sub does not parse as a Guid, no role, IsRoot or EmailVerified claims are added
            // at all. Since the token's own copies were removed, the principal then has none of
            // them.
            if (Guid.TryParse(claims.First(c => c.Type.Equals(nameof(JWTClaimTypes.Sub), StringComparison.OrdinalIgnoreCase)).Value, out var tokenUserId))
            {
                var (roleIds, emailVerified) = await GetUserAccessInfoAsync(tokenUserId);

                if (roleIds.Count > 0)
                {
                    // All roles go into one claim, joined by commas. For example, two roles give
                    // "guid1,guid2" rather than two separate role claims. No roles means no role
                    // claim.
                    claims.Add(new Claim(ClaimTypes.Role, string.Join(",", roleIds)));
                }

                // Boolean ToString gives "True" or "False". These are the texts that later readers
                // of IsRoot and EmailVerified receive.
                claims.Add(new Claim(nameof(JWTClaimTypes.IsRoot), _componentContext.Environment.IsRoot(tokenUserId).ToString()));
                claims.Add(new Claim("EmailVerified", emailVerified.ToString()));
            }

            // A TokenSource that is already in the token is kept as it is. Otherwise "oauth2" is
            // added.
            if (!claims.Any(c => c.Type.Equals("TokenSource", StringComparison.OrdinalIgnoreCase)))
            {
                claims.Add(new Claim("TokenSource", "oauth2"));
            }

            // The scope value is used only for the log line below. The first claim whose type
            // contains "scope", ignoring case, is picked.
            var scopeClaim = claims.FirstOrDefault(c => c.Type.Equals("Scope", StringComparison.OrdinalIgnoreCase) ||
                                                        c.Type.Contains("scope", StringComparison.OrdinalIgnoreCase));
            var scopeValue = scopeClaim?.Value ?? "";

            // The identity's authentication type is "OAuth2", which marks the user as
            // authenticated for later checks.
            httpContext.User = new ClaimsPrincipal(new ClaimsIdentity(claims, "OAuth2"));
            // Any UserContext stored earlier on this request is removed, so it cannot go on
            // describing the user that was just replaced.
            httpContext.Items.Remove("UserContext");

            Console.WriteLine($"[OAuth2][AttachBearerPrincipal] ATTACHED action='{targetAction}' AuthType=OAuth2 Scope='{scopeValue}'");
            return SuccessCodes.Get().Core().ACTION_OPEN.GetAPIResult();
        }

        /// <summary>
        /// A blank or unknown action name is not skipped, so the bearer check still runs when the
        /// target action cannot be found.
        /// </summary>
        private static bool ShouldSkipBearerAttach(string? targetAction)
        {
            if (string.IsNullOrWhiteSpace(targetAction))
            {
                return false;
            }

            // These extension methods are called as static methods here. They produce the same
            // action names that the flow methods of this provider are registered under.
            var actions = OAuth2ProviderActionsExtension.OAuth2(
                ProviderActionsExtension.Provider(Actions.Get()));

            var oauthFlowActions = new[]
            {
                actions.Authorize,
                actions.Token,
                actions.Login,
                actions.Logout,
                actions.SignUp,
                actions.Consent,
                actions.Authenticate,
                actions.GetUserScopes,
                actions.ParamsValidation,
                actions.VerifyJWTToken,
                actions.AttachBearerPrincipal,
                actions.GetOpenIdConfiguration,
                actions.GetSupportedClaims
            };

            // Names are compared case-insensitively, so "oauth2.token" and "OAuth2.Token" are
            // treated the same.
            return oauthFlowActions.Any(a => string.Equals(a, targetAction, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// This is the minimal shape used to pull an Action name out of a payload that is neither
        /// of the dictionary types checked below.
        /// </summary>
        private sealed class InterceptorActionData
        {
            public string? Action { get; set; }
        }

        /// <summary>
        /// The target action is read from one of three shapes, tried in order: a string dictionary,
        /// an object dictionary whose "Action" value is turned into text with ToString, and finally
        /// any payload deserialized to an object with an Action property. If none of them holds an
        /// action, the result is null.
        /// </summary>
        private static string? ResolveInterceptorTargetAction(object obj)
        {
            if (obj is Dictionary<string, string> stringDict &&
                stringDict.TryGetValue("Action", out var actionValue))
            {
                return actionValue;
            }

            if (obj is Dictionary<string, object?> objectDict &&
                objectDict.TryGetValue("Action", out var actionObj) && actionObj != null)
            {
                return actionObj.ToString();
            }

            var typed = ActionHelper.DeserializeSingleValue<InterceptorActionData>(obj);
            return typed?.Action;
        }
    }
}
