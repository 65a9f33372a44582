/*
 * Resolves PostgreSQL credentials for managed workspaces by asking the secrets provider, through
 * the component action runner, for JSON secrets and caching the parsed result.
 * FetchCredentialsAsync picks one of three paths from the current cache: serve the cached
 * password, refresh only the password while keeping the cached host details, or fully fetch the
 * connection block and then the password. Only the _cachedCredentials reference is guarded by
 * _lock, and it is always replaced whole. Decisions use a snapshot taken under the lock, so two
 * concurrent fetches can both call the provider, and the last one to store wins.
 */
using System.Text.Json;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Secrets;
using TalteRex.Plugin.Database.Postgresql.Models;

namespace TalteRex.Plugin.Database.Postgresql.Managed
{
    public sealed class ManagedPostgresqlCredentialsClient : IManagedPostgresqlCredentialsClient
    {
        /// <summary>
        /// Sent as ComponentCode in every GetSecret request, which sets the component the secrets
        /// are read for.
        /// </summary>
        private const string PluginCode = "OBROVIK_PLUGIN_DATABASE_POSTGRESQL";
        private const string PlatformConnectionKey = "OBROVIK_INSTANCE_PLATFORM_CONNECTION_STRING";
        private const string PlatformPasswordKey = "OBROVIK_INSTANCE_PLATFORM_PASSWORD";

        /// <summary>
        /// Passed to IsPasswordStale on both cache checks, so it decides how early before expiry
        /// the cached password stops being served.
        /// </summary>
        private static readonly TimeSpan PasswordSafetyMargin = TimeSpan.FromMinutes(5);

        private readonly IComponentContext _componentContext;
        private readonly object _lock = new();
        /// <summary>
        /// Null until the first successful fetch. Failed fetches never assign it, so an earlier
        /// value survives an error.
        /// </summary>
        private ManagedPostgresqlCredentials? _cachedCredentials;

        public ManagedPostgresqlCredentialsClient(IComponentContext componentContext)
        {
            _componentContext = componentContext;
        }

        public bool IsManaged => _componentContext.Environment.IsManaged;

        public ManagedPostgresqlCredentials? GetCachedCredentials()
        {
            lock (_lock)
            {
                return _cachedCredentials;
            }
        }

        /// <summary>
        /// Does nothing when nothing is cached. Otherwise it keeps the host, port, database and
        /// user but blanks the password, which always fails the cached-password check on the next
        /// fetch. It also sets the same MinValue expiry a freshly parsed connection block carries.
        /// </summary>
        public void InvalidatePasswordCache()
        {
            lock (_lock)
            {
                if (_cachedCredentials is null)
                {
                    return;
                }

                _cachedCredentials = _cachedCredentials.WithPassword(
                    string.Empty,
                    validUntilUtc: DateTimeOffset.MinValue);
            }
        }

        /// <summary>
        /// Never throws. A workspace that is not managed gets a GENERIC failure without touching
        /// the cache, and any exception from the provider, from JSON parsing or from a missing
        /// field becomes a GENERIC failure carrying the exception message.
        /// </summary>
        public async Task<APIResult> FetchCredentialsAsync(bool forcePasswordRefresh = false)
        {
            if (!_componentContext.Environment.IsManaged)
            {
                Console.WriteLine("[PostgresqlPlugin] FetchCredentials: not managed — use env connection string.");
                return LogAndFail("Workspace is not managed.");
            }

            try
            {
                ManagedPostgresqlCredentials? connection;
                // The snapshot keeps the checks below consistent even if InvalidatePasswordCache
                // or another fetch replaces the cache meanwhile.
                lock (_lock)
                {
                    connection = _cachedCredentials;
                }

                if (connection is not null
                    && !string.IsNullOrWhiteSpace(connection.Password)
                    && !forcePasswordRefresh
                    && !connection.IsPasswordStale(PasswordSafetyMargin))
                {
                    Console.WriteLine("[PostgresqlPlugin] FetchCredentials: using cached password.");
                    return TalteRex.Abstractions.Core.SuccessCodes.Get()
                        .Core()
                        .CONFIGURATION_VALIDATION_SUCCESS
                        .GetAPIResult(connection);
                }

                // The password-only path skips the connection-block secret and reuses the cached
                // host, port, database, SSL flag and runtime user. For example, a forced refresh
                // with a cached host costs one or two secret calls instead of two or three.
                if (connection is not null
                    && !string.IsNullOrWhiteSpace(connection.Host)
                    && (forcePasswordRefresh || connection.IsPasswordStale(PasswordSafetyMargin)))
                {
                    Console.WriteLine("[PostgresqlPlugin] FetchCredentials: refreshing password via Secrets RunAction.");
                    var refreshed = await RefreshPasswordAsync(connection).ConfigureAwait(false);
                    lock (_lock)
                    {
                        _cachedCredentials = refreshed;
                    }

                    return TalteRex.Abstractions.Core.SuccessCodes.Get()
                        .Core()
                        .CONFIGURATION_VALIDATION_SUCCESS
                        .GetAPIResult(refreshed);
                }

                // Reached when nothing is cached, when the cached host is blank, or when the
                // password is blank but neither forced nor stale.
                return await FetchFullAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[PostgresqlPlugin] FetchCredentialsAsync failed — {ex.Message}");
                return TalteRex.Abstractions.Core.ErrorCodes.Get()
                    .Generic()
                    .GENERIC
                    .GetAPIResult(ex.Message);
            }
        }

        /// <summary>
        /// The connection block must be read first, because RefreshPasswordAsync copies its host
        /// fields and RuntimeUsername. The cache is written only after both steps succeed. The log
        /// line shows the block's username, which the password secret may have overridden.
        /// </summary>
        private async Task<APIResult> FetchFullAsync()
        {
            Console.WriteLine($"[PostgresqlPlugin] FetchCredentials: full fetch via Secrets RunAction.");
            var connection = await ReadConnectionBlockAsync().ConfigureAwait(false);
            var credentials = await RefreshPasswordAsync(connection).ConfigureAwait(false);

            lock (_lock)
            {
                _cachedCredentials = credentials;
            }

            Console.WriteLine(
                $"[PostgresqlPlugin] Connection ready host={connection.Host} db={connection.Database} user={connection.Username}");

            return TalteRex.Abstractions.Core.SuccessCodes.Get()
                .Core()
                .CONFIGURATION_VALIDATION_SUCCESS
                .GetAPIResult(credentials);
        }

        private async Task<ManagedPostgresqlCredentials> ReadConnectionBlockAsync()
        {
            Console.WriteLine($"[PostgresqlPlugin] GetSecret key={PlatformConnectionKey}");
            var json = await GetSecretViaProviderAsync(PlatformConnectionKey).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new InvalidOperationException(
                    $"Secret '{PlatformConnectionKey}' is empty — Sanctum connection block unavailable.");
            }

            // Malformed JSON makes Parse throw, and FetchCredentialsAsync turns that into a
            // failure result.
            using var document = JsonDocument.Parse(json);
            var data = document.RootElement;
            // Aliases are tried in order and the first non-blank value wins, so {"Host":"db1"}
            // works as well as {"host":"db1"}.
            var host = GetString(data, "host", "Host");
            // Port stays a string and defaults to "5432" when absent or blank. A numeric JSON port
            // such as 5433 becomes "5433".
            var port = GetString(data, "port", "Port") ?? "5432";
            var database = GetString(data, "database", "Database", "Name");
            var username = GetString(data, "username", "Username", "User");
            Console.WriteLine(
                $"[PostgresqlPlugin] Connection block parsed host={(string.IsNullOrWhiteSpace(host) ? "(missing)" : host)} " +
                $"port={port} database={(string.IsNullOrWhiteSpace(database) ? "(missing)" : database)} " +
                $"username={(string.IsNullOrWhiteSpace(username) ? "(missing)" : username)}");

            if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(database) || string.IsNullOrWhiteSpace(username))
            {
                throw new InvalidOperationException("Platform database connection secret is incomplete.");
            }

            // SSL defaults to on when no key is present. Once a value is given, only "true" in any
            // case or "1" keeps it on, so "false", "0" or "yes" all turn it off. A JSON true also
            // matches, because its text "True" is compared ignoring case.
            var useSsl = true;
            var sslRaw = GetString(data, "ssl", "use_ssl", "UseSsl");
            if (!string.IsNullOrWhiteSpace(sslRaw))
            {
                useSsl = string.Equals(sslRaw, "true", StringComparison.OrdinalIgnoreCase) || sslRaw == "1";
            }

            // The block never carries a password, so Password is empty and the expiry is MinValue
            // until RefreshPasswordAsync fills them. A missing runtime_username becomes empty,
            // which later skips the runtime-password secret.
            return new ManagedPostgresqlCredentials
            {
                Host = host,
                Port = port,
                Database = database,
                Username = username,
                Password = string.Empty,
                UseSsl = useSsl,
                RuntimeUsername = GetString(data, "runtime_username", "RuntimeUsername") ?? string.Empty,
                PasswordValidUntilUtc = DateTimeOffset.MinValue,
            };
        }

        /// <summary>
        /// Builds new credentials from the connection's host fields plus freshly read password
        /// secrets, and leaves the cache to the caller. Any missing field or empty secret throws.
        /// </summary>
        private async Task<ManagedPostgresqlCredentials> RefreshPasswordAsync(
            ManagedPostgresqlCredentials connection)
        {
            Console.WriteLine($"[PostgresqlPlugin] GetSecret key={PlatformPasswordKey}");
            var json = await GetSecretViaProviderAsync(PlatformPasswordKey).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new InvalidOperationException(
                    $"Secret '{PlatformPasswordKey}' is empty — Sanctum static-creds unavailable.");
            }

            using var passwordDoc = JsonDocument.Parse(json);
            var data = passwordDoc.RootElement;
            var password = GetString(data, "password", "Password");
            if (string.IsNullOrWhiteSpace(password))
            {
                throw new InvalidOperationException("Platform password secret missing password field.");
            }

            // A TTL that is missing or not an integer defaults to 86400 seconds, and values under
            // 60 are raised to 60. For example, ttl 30 gives an expiry 60 seconds from now and ttl
            // 3600 gives one hour.
            var ttlSeconds = GetInt(data, "ttl", "Ttl") ?? 86400;
            var validUntil = DateTimeOffset.UtcNow.AddSeconds(Math.Max(60, ttlSeconds));
            // A username in the password secret overrides the one from the connection block.
            var username = GetString(data, "username", "Username") ?? connection.Username;

            var runtimeUsername = connection.RuntimeUsername;
            var runtimePassword = string.Empty;
            // The runtime password is fetched only when a runtime username is known. Otherwise
            // RuntimePassword stays empty and the expiry comes from the main password alone.
            if (!string.IsNullOrWhiteSpace(runtimeUsername))
            {
                var runtimeJson = await GetSecretViaProviderAsync(
                    "OBROVIK_INSTANCE_PLATFORM_RUNTIME_PASSWORD").ConfigureAwait(false);
                // runtimeJson is never blank here, because GetSecretViaProviderAsync throws on an
                // empty value.
                using var runtimeDoc = JsonDocument.Parse(runtimeJson);
                runtimePassword = GetString(runtimeDoc.RootElement, "password", "Password")
                    ?? throw new InvalidOperationException(
                        "Runtime login password secret missing password field.");
                runtimeUsername = GetString(runtimeDoc.RootElement, "username", "Username")
                    ?? runtimeUsername;
                var runtimeTtl = GetInt(runtimeDoc.RootElement, "ttl", "Ttl") ?? 86400;
                var runtimeValidUntil = DateTimeOffset.UtcNow.AddSeconds(Math.Max(60, runtimeTtl));
                // The stored expiry is the earlier of the two. For example, a main ttl of 86400
                // and a runtime ttl of 3600 give one hour, so both passwords are refreshed
                // together once the shorter one nears expiry.
                if (runtimeValidUntil < validUntil)
                {
                    validUntil = runtimeValidUntil;
                }

                Console.WriteLine(
                    $"[PostgresqlPlugin] Runtime login password refreshed ttl={runtimeTtl}s user={runtimeUsername}");
            }

            Console.WriteLine($"[PostgresqlPlugin] Password refreshed ttl={ttlSeconds}s user={username}");

            return new ManagedPostgresqlCredentials
            {
                Host = connection.Host,
                Port = connection.Port,
                Database = connection.Database,
                Username = username,
                Password = password,
                UseSsl = connection.UseSsl,
                RuntimeUsername = runtimeUsername,
                RuntimePassword = runtimePassword,
                PasswordValidUntilUtc = validUntil,
            };
        }

        /// <summary>
        /// Wraps the key in a GetSecret action for this plugin's component and returns the response
        /// Data as text. A failed response throws with the most specific detail available, in this
        /// order: AdditionalErrorInformation, then "ErrorCode: Message", then Message, then a fixed
        /// text.
        /// </summary>
        private async Task<string> GetSecretViaProviderAsync(string key)
        {
            Console.WriteLine(
                $"[PostgresqlPlugin] GetSecretViaProviderAsync key={key} component={PluginCode}");
            var action = new TalteRexComponentActionRequest
            {
                Action = TalteRex.Abstractions.Core.Actions.Get().Provider()
                    .Secrets().GetSecret,
                Data = new GetSecretRequestModel
                {
                    ComponentCode = PluginCode,
                    Key = key,
                },
            };

            var response = await _componentContext.Actions.RunAction(action).ConfigureAwait(false);
            if (!response.Success)
            {
                var detail = string.IsNullOrWhiteSpace(response.AdditionalErrorInformation)
                    ? (string.IsNullOrWhiteSpace(response.ErrorCode)
                        ? response.Message ?? "GetSecret failed."
                        : $"{response.ErrorCode}: {response.Message}")
                    : response.AdditionalErrorInformation;
                Console.WriteLine(
                    $"[PostgresqlPlugin] GetSecret FAILED key={key} ErrorCode={response.ErrorCode} " +
                    $"Message={response.Message} Additional={response.AdditionalErrorInformation}");
                throw new InvalidOperationException($"Secrets provider GetSecret failed for '{key}' — {detail}");
            }

            // Callers parse this text as JSON, so a Data whose ToString is not JSON makes their
            // Parse call throw.
            var json = response.Data?.ToString();
            if (string.IsNullOrWhiteSpace(json))
            {
                Console.WriteLine($"[PostgresqlPlugin] GetSecret empty Data for key={key}");
                throw new InvalidOperationException(
                    $"Secrets provider returned empty value for '{key}'.");
            }

            Console.WriteLine($"[PostgresqlPlugin] GetSecret OK key={key} chars={json.Length}");
            return json;
        }

        /// <summary>
        /// The optional result lets a caller return a specific error; without it, a GENERIC error
        /// carrying the message is built.
        /// </summary>
        private static APIResult LogAndFail(string message, APIResult? result = null)
        {
            Console.WriteLine($"[PostgresqlPlugin] FetchCredentialsAsync failed — {message}");
            return result ?? TalteRex.Abstractions.Core.ErrorCodes.Get()
                .Generic()
                .GENERIC
                .GetAPIResult(message);
        }

        /// <summary>
        /// TryGetProperty matches names case-sensitively, which is why callers pass several
        /// spellings. Non-string values are rendered with ToString, so 5432 becomes "5432". Blank
        /// values, including a JSON null that renders as empty, fall through to the next alias, and
        /// null is returned when none match.
        /// </summary>
        private static string? GetString(
            JsonElement data,
            params string[] names)
        {
            foreach (var name in names)
            {
                if (!data.TryGetProperty(name, out var prop))
                {
                    continue;
                }

                var value = prop.ValueKind == JsonValueKind.String
                    ? prop.GetString()
                    : prop.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return null;
        }

        /// <summary>
        /// Integer numbers that fit Int32 are used directly, and other values are parsed from their
        /// text, so "3600" works. Values such as 3600.5 or ones beyond the Int32 range fail both
        /// tests and move on to the next alias.
        /// </summary>
        private static int? GetInt(JsonElement data, params string[] names)
        {
            foreach (var name in names)
            {
                if (!data.TryGetProperty(name, out var prop))
                {
                    continue;
                }

                if (prop.ValueKind == JsonValueKind.Number && prop.TryGetInt32(out var value))
                {
                    return value;
                }

                if (int.TryParse(prop.ToString(), out var parsed))
                {
                    return parsed;
                }
            }

            return null;
        }
    }
}
