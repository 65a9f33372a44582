/*
 * Connects the workspace platform to PostgreSQL: it checks the platform connection string,
 * resolves owner and optional runtime credentials, and builds and runs queries. The constructor
 * creates the query components without any connection. Credentials and the statements layer are
 * set up lazily by EnsureInitialized, on the first DatabaseStatements read or BuildAnd call.
 * Managed processes take credentials from the platform credentials client, and all others read
 * them from environment connection strings. A rejected password (28P01) triggers one credential
 * refresh and retry, both during setup and, through a callback placed on the executor, during
 * later queries.
 */
using System.Diagnostics.CodeAnalysis;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.Database.Postgresql.Constants;
using TalteRex.Plugin.Database.Postgresql.Managed;
using TalteRex.Plugin.Database.Postgresql.Models;

namespace TalteRex.Plugin.Database.Postgresql
{
    public class PostgresqlDatabasePlugin : TalteRexPluginBase, IDatabaseProviderPlugin
    {
        /// <summary>
        /// Stays null until EnsureInitialized builds the statements layer; the DatabaseStatements
        /// getter reads it.
        /// </summary>
        private IDatabaseStatements? _databaseStatements;
        private IComponentContext? _componentContext;
        private readonly IManagedPostgresqlCredentialsClient _managedCredentialsClient;
        /// <summary>
        /// Set only after the statements layer is built, so any throw during setup leaves it false
        /// and the whole sequence runs again on the next call.
        /// </summary>
        private bool _isInitialized;
        public override string GetCode()
        {
            return "OBROVIK_PLUGIN_DATABASE_POSTGRESQL";
        }

        public override string GetProvider()
        {
            return "OBROVIK_PROVIDER_DATABASE";
        }

        /// <summary>
        /// Only checks that the connection string parses; no connection is opened. Managed
        /// processes skip the check because their credentials come from the platform.
        /// </summary>
        public override void Load()
        {
            if (_componentContext.Environment.IsManaged)
            {
                Status = TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_LOADED.GetAPIResult();
                return;
            }

            // The parsed settings are discarded; only success and the failure message feed Status.
            bool loaded = PlatformConnectionString.TryParse(
                _componentContext.Environment.GetEnv("OBROVIK_INSTANCE_PLATFORM_CONNECTION_STRING"),
                out var _, out string? message);
            if (!loaded)
                Console.WriteLine("[PostgresqlPlugin] Load failed — " + message);
            Status = loaded
                ? TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_LOADED.GetAPIResult()
                : ComponentErrorCodesExtension.TalteRex(ErrorCodes.Get()).COMPONENT_NOT_LOADED.GetAPIResult("");
        }

        /// <summary>
        /// Does no installation work in any phase and always reports the plugin as installed.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user)
        {
            try
            {
                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception exception)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(exception.Message);
            }
        }

        /// <summary>
        /// Likewise does no work and always reports the plugin as uninstalled.
        /// </summary>
        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                return TalteRexComponentSuccessCodesExtension.TalteRex(SuccessCodes.Get()).COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception exception)
            {
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Plugin call failed: " + exception.Message);
            }
        }

        /// <summary>
        /// The configs argument is not read. The test uses the environment connection string and
        /// proves it by opening and closing a real connection.
        /// </summary>
        public override async Task<APIResult> TestConfiguration(Dictionary<string, object> configs)
        {
            try
            {
                if (_componentContext.Environment.IsManaged)
                {
                    // A configuration form test has nothing to do with dedicated-process
                    // credentials; the fetch / retry machinery is invisible to the user.
                    return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult("");
                }

                if (!PlatformConnectionString.TryParse(
                        _componentContext.Environment.GetEnv("OBROVIK_INSTANCE_PLATFORM_CONNECTION_STRING"),
                        out var settings, out string? missing))
                    return ErrorCodes.Get().PostgresqlDatabase().MISSING_REQUIRED_POSTGRESQL_CONFIGURATION.GetAPIResult(missing);

                // await using disposes the connection even when OpenAsync throws.
                await using var connection = new Npgsql.NpgsqlConnection(settings.ConnectionString);
                await connection.OpenAsync();
                await connection.CloseAsync();
                return SuccessCodes.Get().Core().CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult("");
            }
            catch (Npgsql.NpgsqlException exception)
            {
                // The settings from the try block are out of scope here, so the string is parsed
                // again to give FailedMessage the settings alongside the driver message.
                PlatformConnectionString.TryParse(
                    _componentContext.Environment.GetEnv("OBROVIK_INSTANCE_PLATFORM_CONNECTION_STRING"),
                    out var settings, out _);
                string detail = PlatformConnectionString.FailedMessage(settings, exception.Message);
                Console.WriteLine("[PostgresqlPlugin] " + detail);
                // The SQLSTATE picks the error code. A rejected password maps to the auth code, an
                // invalid authorization specification to the SSL code, and an unknown database to
                // the database code. 08001 maps to the connection-failed code, and any other state
                // to the generic configuration code.
                return exception.SqlState switch
                {
                    Npgsql.PostgresErrorCodes.InvalidPassword => ErrorCodes.Get().PostgresqlDatabase().INVALID_POSTGRESQL_AUTH.GetAPIResult(detail),
                    Npgsql.PostgresErrorCodes.InvalidAuthorizationSpecification => ErrorCodes.Get().PostgresqlDatabase().INVALID_POSTGRESQL_SSL.GetAPIResult(detail),
                    Npgsql.PostgresErrorCodes.InvalidCatalogName => ErrorCodes.Get().PostgresqlDatabase().INVALID_POSTGRESQL_DATABASE.GetAPIResult(detail),
                    "08001" => ErrorCodes.Get().PostgresqlDatabase().POSTGRESQL_CONNECTION_FAILED.GetAPIResult(detail),
                    _ => ErrorCodes.Get().PostgresqlDatabase().INVALID_POSTGRESQL_CONFIGURATION.GetAPIResult(detail)
                };
            }
            catch (Exception exception)
            {
                // Non-driver failures are logged in full but returned as INVALID_CONFIGURATION
                // with an empty detail.
                Console.WriteLine($"[Error] {exception}");
                return ErrorCodes.Get().Core().INVALID_CONFIGURATION.GetAPIResult("");
            }
        }

        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            // Connection comes from OBROVIK_INSTANCE_PLATFORM_CONNECTION_STRING only — nothing to save here.
            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        /// <summary>
        /// The constants, builder, executor and helper are created once in the constructor and
        /// never replaced.
        /// </summary>
        public IDatabaseConstants DatabaseConstants { get; }

        /// <summary>
        /// Lazily builds <see cref="PostgresqlDatabaseStatements"/> on first use.
        /// </summary>
        public IDatabaseStatements DatabaseStatements
        {
            // The first read runs EnsureInitialized, which throws a TalteRexException
            // when credentials or components are missing; later reads return the stored object.
            get
            {
                if (_databaseStatements is null)
                    EnsureInitialized();
                return _databaseStatements!;
            }
            private set => _databaseStatements = value;
        }

        public IQueryBuilder QueryBuilder { get; }

        public IQueryExecutor QueryExecutor { get; }

        public IQueryHelper QueryHelper { get; }

        public PostgresqlDatabasePlugin(IComponentContext? componentContext)
        {
            // A null context fails here at once, since every later step reads the environment
            // through it.
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory PostgresqlDatabasePlugin");
            PostgresqlRequestContext.ComponentContext = _componentContext;
            _managedCredentialsClient = new ManagedPostgresqlCredentialsClient(_componentContext);
            DatabaseConstants = new Constants.PostgresqlDatabaseConstants();
            QueryBuilder = new PostgresqlQueryBuilder();
            // The executor starts with no credentials; EnsureInitialized fills its connection
            // before the first query.
            QueryExecutor = new PostgresqlQueryExecutor();
            QueryHelper = new PostgresqlQueryHelper();
        }

        /// <summary>
        /// Resolves the database credentials and assembles the statements layer.
        ///
        /// Managed processes fetch credentials from the platform; other processes read them
        /// from the environment. The statements object is reused from then on.
        /// </summary>
        private bool EnsureInitialized()
        {
            // Credentials and the auth-retry callback are set on the concrete executor, so any
            // other executor type stops setup with a configuration error.
            if (QueryExecutor is not PostgresqlQueryExecutor executor)
            {
                ThrowConfigurationMissing($"QueryExecutor is not PostgresqlQueryExecutor — {QueryExecutor?.GetType().FullName ?? "null"}");
                return false;
            }

            // The managed branch sits before the _isInitialized check, so every call, including
            // each BuildAnd call, fetches and reapplies the platform credentials. The environment
            // branch runs only until setup succeeds.
            if (_managedCredentialsClient.IsManaged)
                ApplyManagedCredentials(executor, forcePasswordRefresh: false);
            else if (!_isInitialized)
            {
                executor.Connection.SetDatabaseConnectionUsingEnvironment(_componentContext!);

                // Two-login deployments configure a runtime login
                // (OBROVIK_INSTANCE_PLATFORM_RUNTIME_CONNECTION_STRING); one-login
                // deployments have no runtime credentials, so every command uses the owner.
                ApplyRuntimeLoginFromEnvironment(executor);
            }

            // Once setup has succeeded, only the credential step above runs; the open, grant and
            // build steps are skipped.
            if (_isInitialized)
                return true;

            // Open once to detect a rejected password (28P01) and refresh credentials
            // before the statements graph is built.
            OpenAndEnsureAppRole(executor, allowAuthRetry: true);

            // Grants for the runtime login are issued through an owner connection, and only when a
            // runtime login was configured; one-login deployments skip this step.
            if (executor.Connection is PostgresqlDatabaseConnection connection && connection.HasRuntimeLogin)
            {
                PostgresqlRuntimeLogin.EnsureGrants(
                    connection.OpenOwnerConnection, connection.RuntimeUser!);
            }

            // All three components must be the PostgreSQL types built in the constructor;
            // otherwise setup throws instead of building statements.
            if (DatabaseConstants is Constants.PostgresqlDatabaseConstants pgConstants &&
                QueryBuilder is PostgresqlQueryBuilder pgBuilder &&
                QueryHelper is PostgresqlQueryHelper pgHelper)
            {
                DatabaseStatements = new PostgresqlDatabaseStatements(pgConstants, pgBuilder, pgHelper, executor);

                // One automatic recover-and-retry when Postgres rejects the password.
                executor.TryRecoverAuthFailure = () => TryRecoverManagedAuthFailure(executor);

                _isInitialized = true;
                return true;
            }
            else
            {
                ThrowConfigurationMissing("Failed to construct DatabaseStatements — internal components mismatch.");
                return false;
            }
        }

        /// <summary>
        /// Managed process: credentials come from the platform via <see cref="ManagedPostgresqlCredentialsClient"/>.
        /// </summary>
        private void ApplyManagedCredentials(PostgresqlQueryExecutor executor, bool forcePasswordRefresh)
        {
            // Blocks on the asynchronous fetch because EnsureInitialized and the property getter
            // that call it are synchronous; forcePasswordRefresh is passed to the client
            // unchanged.
            var fetch = _managedCredentialsClient.FetchCredentialsAsync(forcePasswordRefresh).GetAwaiter().GetResult();
            if (!fetch.Success)
            {
                ThrowConfigurationMissing(fetch.AdditionalErrorInformation ?? fetch.Message ?? "Unknown credential fetch error");
                return;
            }

            // The credentials themselves are read from the client's cache, not from the fetch
            // result, and a blank password counts as missing.
            var cached = _managedCredentialsClient.GetCachedCredentials();
            if (cached == null || string.IsNullOrWhiteSpace(cached.Password))
            {
                ThrowConfigurationMissing("Managed database credentials were not available after fetch.");
                return;
            }

            // Each failure above throws through ThrowConfigurationMissing, so the returns are
            // never reached and the connection is updated only with complete credentials.
            if (executor.Connection is not PostgresqlDatabaseConnection connection)
            {
                ThrowConfigurationMissing($"Unexpected database connection type: {executor.Connection?.GetType().FullName ?? "null"}");
                return;
            }

            connection.ApplyManagedCredentials(cached);
        }

        /// <summary>Reads the runtime login from the runtime connection string in the environment.</summary>
        private void ApplyRuntimeLoginFromEnvironment(PostgresqlQueryExecutor executor)
        {
            // Any other connection type is left untouched rather than failing.
            if (executor.Connection is not PostgresqlDatabaseConnection connection)
                return;

            string? platformRuntime = _componentContext.Environment.GetEnv(
                "OBROVIK_INSTANCE_PLATFORM_RUNTIME_CONNECTION_STRING");
            // A blank runtime string clears the runtime login, so every command uses the owner
            // login.
            if (string.IsNullOrWhiteSpace(platformRuntime))
            {
                connection.ApplyRuntimeLogin(null, null);
                Console.WriteLine("[PostgresqlPlugin] One database login (no runtime login configured)");
                return;
            }

            // The parse message names the platform variable, so it is rewritten to point at the
            // runtime variable. Because the call throws, runtimeSettings is used only after a
            // successful parse.
            if (!PlatformConnectionString.TryParse(platformRuntime, out var runtimeSettings, out string? parseError))
            {
                ThrowConfigurationMissing(parseError!.Replace(
                    "OBROVIK_INSTANCE_PLATFORM_CONNECTION_STRING",
                    "OBROVIK_INSTANCE_PLATFORM_RUNTIME_CONNECTION_STRING"));
            }

            // The comparison is ordinal and so case-sensitive: with the platform database "obrovik", a
            // runtime string naming "OBROVIK" is rejected.
            if (!string.Equals(runtimeSettings.Database, connection.Database, StringComparison.Ordinal))
            {
                ThrowConfigurationMissing(
                    $"OBROVIK_INSTANCE_PLATFORM_RUNTIME_CONNECTION_STRING names database '{runtimeSettings.Database}', " +
                    $"the platform connection string '{connection.Database}'.");
            }

            // A runtime string that reuses the owner's user name is rejected, since the runtime
            // login must be a separate login.
            if (string.Equals(runtimeSettings.Username, connection.User, StringComparison.Ordinal))
            {
                ThrowConfigurationMissing(
                    $"OBROVIK_INSTANCE_PLATFORM_RUNTIME_CONNECTION_STRING uses the owner login '{connection.User}'; " +
                    "it needs a separate login.");
            }

            connection.ApplyRuntimeLogin(runtimeSettings.Username, runtimeSettings.Password);
            Console.WriteLine($"[PostgresqlPlugin] Two database logins: owner {connection.User}, runtime {runtimeSettings.Username}");
        }

        /// <summary>
        /// Opens one connection, ensures the app-role membership on it and disposes it. The filter
        /// lets an exception through unchanged unless retries are allowed, the process is managed
        /// and the exception chain holds 28P01. Only in that case are the credentials refreshed and
        /// the step repeated once.
        /// </summary>
        private void OpenAndEnsureAppRole(PostgresqlQueryExecutor executor, bool allowAuthRetry)
        {
            try
            {
                using var connection = executor.Connection.OpenDatabaseConnection();
                PostgresqlAppRole.EnsureMembershipAsync(connection).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (
                allowAuthRetry &&
                _managedCredentialsClient.IsManaged &&
                IsPostgresAuthFailure(ex))
            {
                Console.WriteLine("[PostgresqlPlugin] PostgreSQL auth failed — refreshing Sanctum password and retrying once.");

                // When the refresh fails, throw; rethrows the original auth failure rather than
                // the recovery error.
                if (!TryRecoverManagedAuthFailure(executor))
                    throw;

                // A second failure on the retry is not caught and goes to the caller.
                using var retryConnection = executor.Connection.OpenDatabaseConnection();
                PostgresqlAppRole.EnsureMembershipAsync(retryConnection).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Invalidates the cached platform credentials and re-applies them. Returns false when
        /// the refresh itself fails, so the original error (not the recovery's) reaches the caller.
        /// </summary>
        private bool TryRecoverManagedAuthFailure(PostgresqlQueryExecutor executor)
        {
            // Any exception, including the configuration error thrown by ApplyManagedCredentials,
            // is swallowed and reported as false. The same method is the executor's recovery
            // callback set in EnsureInitialized.
            try
            {
                _managedCredentialsClient.InvalidatePasswordCache();
                ApplyManagedCredentials(executor, forcePasswordRefresh: true);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("[PostgresqlPlugin] Managed auth recovery failed — " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// True when the exception chain carries Postgres <c>28P01</c> (invalid_password).
        /// </summary>
        private static bool IsPostgresAuthFailure(Exception ex)
        {
            // Walks the InnerException chain, so a platform exception wrapping an NpgsqlException
            // with SqlState 28P01 still counts. Any exception in the chain whose message contains
            // 28P01 also counts.
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current is Npgsql.NpgsqlException npgsql &&
                    string.Equals(npgsql.SqlState, "28P01", StringComparison.Ordinal))
                    return true;

                if (current.Message.Contains("28P01", StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// DoesNotReturn marks that every call ends in a throw, so nullable flow analysis treats
        /// the code after a call as unreachable.
        /// </summary>
        [DoesNotReturn]
        private static void ThrowConfigurationMissing(string detail)
        {
            Console.WriteLine("[PostgresqlPlugin] " + detail);
            throw new TalteRexException(
                ErrorCodes.Get().Database().DATABASE_OBROVIK_CONFIGURATION_MISSING.WithAdditionalInformation(detail),
                null);
        }

        /// <summary>
        /// QueryBuilder + QueryExecutor only. No DDL in this path.
        ///
        /// Applies the provider default schema when the designer has none, then builds
        /// and runs the query.
        /// </summary>
        public async Task<IEnumerable<T>> BuildAndQueryAsync<T>(QueryDesigner designer, int level = 0)
        {
            // EnsureInitialized runs first so credentials are applied before the query. A null,
            // empty or whitespace schema is replaced with the provider default on the caller's own
            // designer, which keeps that schema afterwards. level is passed to the builder
            // unchanged.
            EnsureInitialized();
            if (string.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
                designer.SetSchema(DatabaseConstants.GetDefaultSchema());

            var output = QueryBuilder.Build(designer, level);
            return await QueryExecutor.QueryAsync<T>(output);
        }

        /// <summary>
        /// Follows the same sequence as BuildAndQueryAsync; the results are read as booleans.
        /// </summary>
        public async Task<IEnumerable<bool>> BuildAndQueryBoolAsync(QueryDesigner designer, int level = 0)
        {
            EnsureInitialized();
            if (string.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
                designer.SetSchema(DatabaseConstants.GetDefaultSchema());

            var output = QueryBuilder.Build(designer, level);
            return await QueryExecutor.QueryBoolAsync(output);
        }

        /// <summary>
        /// Follows the same sequence; each row comes back as a name-to-value dictionary.
        /// </summary>
        public async Task<IEnumerable<Dictionary<string, object>>> BuildAndQueryDictionaryAsync(QueryDesigner designer, int level = 0)
        {
            EnsureInitialized();
            if (string.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
                designer.SetSchema(DatabaseConstants.GetDefaultSchema());

            var output = QueryBuilder.Build(designer, level);
            return await QueryExecutor.QueryDictionaryAsync(output);
        }

        /// <summary>
        /// Follows the same sequence; type is handed to the executor together with the built
        /// output.
        /// </summary>
        public async Task<IEnumerable<object>> BuildAndQueryModelAsync(QueryDesigner designer, Type type, int level = 0)
        {
            EnsureInitialized();
            if (string.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
                designer.SetSchema(DatabaseConstants.GetDefaultSchema());

            var output = QueryBuilder.Build(designer, level);
            return await QueryExecutor.QueryModelAsync(type, output);
        }

        /// <summary>
        /// Follows the same sequence; the rows come back as dynamic objects.
        /// </summary>
        public async Task<IEnumerable<dynamic>> BuildAndQueryDynamicAsync(QueryDesigner designer, int level = 0)
        {
            EnsureInitialized();
            if (string.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
                designer.SetSchema(DatabaseConstants.GetDefaultSchema());

            var output = QueryBuilder.Build(designer, level);
            return await QueryExecutor.QueryDynamicAsync(output);
        }

        /// <summary>
        /// Follows the same sequence but executes without reading rows, and returns the executor's
        /// boolean result.
        /// </summary>
        public async Task<bool> BuildAndExecuteAsync(QueryDesigner designer, int level = 0)
        {
            EnsureInitialized();
            if (string.IsNullOrWhiteSpace(designer.GetQuery().SchemaName))
                designer.SetSchema(DatabaseConstants.GetDefaultSchema());

            var output = QueryBuilder.Build(designer, level);
            return await QueryExecutor.ExecuteAsync(output);
        }
    }
}
