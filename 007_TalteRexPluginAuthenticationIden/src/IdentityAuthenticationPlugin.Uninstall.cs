/*
 * Validates the JWT issuer and signing-secret values submitted for this authentication plugin, and
 * reports uninstall status. TestConfiguration looks up the key names for issuer and secret from
 * OBROVIKConfiguration and reads those entries from the submitted dictionary. It returns an error
 * result for the first rule that fails, or a success result. Any exception becomes an
 * invalid-configuration result instead of propagating. UninstallAsync does no cleanup of its own
 * and only reports the component as uninstalled.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Net.Http.Headers;
using System.Net.Http;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Mail;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Core;
using TalteRex.Plugin.Authentication.Identity.Models;
using TalteRex.Plugin.Authentication.Identity.Extensions;
using TalteRex.Plugin.Authentication.Identity.Helpers;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Mvc;

namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
    {
        public async Task<APIResult> TestConfiguration(Dictionary<string, object> configs)
        {
            try
            {
                // A null dictionary is treated as empty, so both values read as null and the
                // method returns success.
                if (configs == null)
                {
                    configs = [];
                }

                // Only the key names are written out, not the values.
                Console.WriteLine("[IdentityPlugin] TestConfiguration: " + JsonConvert.SerializeObject(configs.Keys));
                string jwtIssuerKey = OBROVIKConfiguration.Get().Identity().JwtTokenIssuer;
                string jwtSecretKey = OBROVIKConfiguration.Get().Identity().JwtTokenSecretKey;

                // Entries are looked up under the configured key names rather than fixed strings.
                // A missing key or null value yields null, and non-string values are compared
                // through ToString.
                string? issuer = configs.GetValueOrDefault(jwtIssuerKey)?.ToString();
                string? secretKey = configs.GetValueOrDefault(jwtSecretKey)?.ToString();
                bool isIssuerNotEmpty = !string.IsNullOrWhiteSpace(issuer);
                bool isSecretKeyNotEmpty = !string.IsNullOrWhiteSpace(secretKey);

                // Blank values skip validation entirely. A non-blank issuer shorter than three
                // characters, such as "ab", is rejected. The length includes surrounding
                // whitespace, so " a " passes.
                if (isIssuerNotEmpty && issuer!.Length < 3)
                {
                    return ErrorCodes.Get().IdentityAuthentication().ISSUER_TOO_SHORT.GetAPIResult();
                }

                if (isSecretKeyNotEmpty)
                {
                    // Trimming before IsValidJwtSecretKeyLength means surrounding spaces never
                    // count toward the key length.
                    secretKey = secretKey!.Trim();
                    if (!IsValidJwtSecretKeyLength(secretKey))
                    {
                        return ErrorCodes.Get().IdentityAuthentication().INVALID_JWT_SECRET_KEY_LENGTH.GetAPIResult();
                    }
                }

                return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Error] {ex}");
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult();
            }
        }

        public async Task<APIResult> UninstallAsync()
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
}
