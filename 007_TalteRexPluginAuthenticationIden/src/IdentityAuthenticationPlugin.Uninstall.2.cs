/*
 * Part of the plugin class that validates configuration and handles uninstall. TestConfiguration
 * reads the issuer and the JWT secret from the supplied dictionary, under keys taken from the
 * configuration descriptors. It checks only the values that are present and maps each failure to
 * an error-code result, and any exception becomes an invalid-configuration result carrying its
 * message. Uninstall reports success without doing any cleanup.
 */
using TalteRex.Abstractions.Archival;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using TalteRex.Plugin.Authentication.Identity.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.Extensions.Primitives;


namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
    {
        public async Task<APIResult> TestConfiguration(Dictionary<string, object>? configs = null)
        {
            try
            {
                // A null dictionary is treated as empty, so absent settings pass validation.
                configs ??= new Dictionary<string, object>();


                Console.WriteLine($"[IdentityPlugin] TestConfiguration: {Newtonsoft.Json.JsonConvert.SerializeObject(configs.Keys)}");

                var issuerConfigKey = OBROVIKConfiguration.Get().Identity().JwtTokenIssuer;
                var jwtSecretKeyConfigKey = OBROVIKConfiguration.Get().Identity().JwtTokenSecretKey;

                // Values are turned into strings with ToString, so entries that are not strings
                // are checked as text.
                var issuerValue = configs.GetValueOrDefault(issuerConfigKey)?.ToString();
                var jwtSecretKeyValue = configs.GetValueOrDefault(jwtSecretKeyConfigKey)?.ToString();

                bool validIssuer = !string.IsNullOrWhiteSpace(issuerValue);
                bool validJwtSecretKey = !string.IsNullOrWhiteSpace(jwtSecretKeyValue);

                // An issuer that is present must be at least 3 characters long: "ab" is rejected,
                // and a blank issuer is skipped.
                if (validIssuer && issuerValue!.Length < 3)
                {
                    return ErrorCodes.Get().IdentityAuthentication().ISSUER_TOO_SHORT.GetAPIResult();
                }

                if (validJwtSecretKey)
                {
                    // The secret is trimmed before its length is checked, so surrounding
                    // whitespace does not count toward the length.
                    jwtSecretKeyValue = jwtSecretKeyValue!.Trim();
                    if (!IsValidJwtSecretKeyLength(jwtSecretKeyValue))
                    {
                        // jwt secret key is invalid
                        return ErrorCodes.Get().IdentityAuthentication().INVALID_JWT_SECRET_KEY_LENGTH.GetAPIResult();
                    }
                }

                // Reached when each value is either absent or passes its check.
                return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult(ex.Message);
            }
        }

        public async Task<APIResult> Uninstall()
        {
            try
            {
                // Nothing is removed here, and the result is always that the component was
                // uninstalled.
                return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
            }
        }

    }

}
