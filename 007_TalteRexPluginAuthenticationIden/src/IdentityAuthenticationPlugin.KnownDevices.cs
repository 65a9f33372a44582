/*
 * Decides whether a sign-in comes from a device the user has used before, keeping a per-user table
 * of device fingerprints. The request's fingerprint and the user id together key a lookup. A match
 * has its LastSeenOn refreshed and yields false, while no match inserts a row and yields true. Any
 * exception is logged and also yields false, so callers treat a failed check as a known device.
 */
#pragma warning disable CA1031  // Plugin entry points intentionally catch broad Exception

using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authentication;
using TalteRex.Abstractions.Providers.Database;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace TalteRex.Plugin.Authentication.Identity
{
    public partial class IdentityAuthenticationPlugin : TalteRexPluginBase, IAuthenticationProviderPlugin
    {
        // Records the device the request comes from and reports whether it was not seen before.
        private async Task<bool> TrackKnownDeviceAsync(HttpContext httpContext, Guid userId)
        {
            try
            {
                string fingerprint = ComputeDeviceFingerprint(httpContext);
                // The same two conditions drive both the lookup and the update, so only rows for
                // this user and fingerprint are refreshed. The user id is stored under the column
                // named by UserRoleName.
                List<DatabaseQuerySearchItem> conditions = new List<DatabaseQuerySearchItem>
                {
                    new DatabaseQuerySearchItem { Name = UserRoleName, CaseSensitive = false, Condition = AttributeCondition.Equal, Value = userId },
                    new DatabaseQuerySearchItem { Name = "DeviceFingerprint", CaseSensitive = false, Condition = AttributeCondition.Equal, Value = fingerprint }
                };

                APIResult existing = await GetRecordsActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_KNOWN_DEVICES", conditions, null, null);
                // A lookup that fails, or returns data not shaped as a list of rows, falls through
                // to the insert, so the device is reported as new.
                if (existing.Success && existing.Data is List<Dictionary<string, object>> rows && rows.Count > 0)
                {
                    await UpdateRecordsByConditionsAsync("OBROVIK_PROVIDER_AUTHENTICATION_USER_KNOWN_DEVICES", conditions, new Dictionary<string, object>
                    {
                        { "LastSeenOn", DateTime.UtcNow }
                    });
                    // False is returned whatever the update reports.
                    return false;
                }

                await InsertRecordActionResult("OBROVIK_PROVIDER_AUTHENTICATION_USER_KNOWN_DEVICES", new Dictionary<string, object>
                {
                    { UserRoleName, userId },
                    { "DeviceFingerprint", fingerprint },
                    { "LastSeenOn", DateTime.UtcNow }
                }, userId);
                // True is returned after the insert call whatever it reports.
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from fingerprinting, lookup, update or insert all end up here.
                _logger.LogWarning(ex, "New-device check failed for user {UserId}", userId);
                return false;
            }
        }
    }
}
