using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Plugin.Database.Postgresql.Constants;
using TalteRex.Plugin.Database.Postgresql.Models;
using Npgsql;
using System.Data.Common;
using System.Reflection;

namespace TalteRex.Plugin.Database.Postgresql
{
    public class PostgresqlDatabaseConnection : IDatabaseConnection
    {
        public string Host { get; set; }
        public string User { get; set; }
        public string Database { get; set; }
        public string Password { get; set; }
        public string Port { get; set; }

        /// <summary>
        /// When true, the connection requires SSL (SslMode.Require).
        /// </summary>
        public bool UseSSL { get; set; } = false;

        /// <summary>
        /// Path to a CA root certificate file (PEM).
        /// </summary>
        public string? RootCertPath { get; set; } = null;

        /// <summary>
        /// PEM-encoded CA root certificate content. Written to a temp file at connection
        /// time (Npgsql requires a path). Overrides RootCertPath when both are set.
        /// </summary>
        public string? RootCertText { get; set; } = null;

        public string? ConnectionString { get; set; }
        private string? _runtimeConnectionString;
        private SslMode _sslMode;
        public string? Name { get; set; }

        /// <summary>
        /// Username the enrolled runtime credential signs in as. Empty until
        /// <see cref="ApplyRuntimeLogin"/> is called.
        /// </summary>
        public string RuntimeUser { get; private set; } = "";

        /// <summary>
        /// Password of the enrolled runtime credential. Empty until
        /// <see cref="ApplyRuntimeLogin"/> is called.
        /// </summary>
        public string RuntimePassword { get; private set; } = "";

        /// <summary>
        /// True when runtime-login enforcement is active, i.e. a runtime credential
        /// has been enrolled and should be used to sign in.
        /// </summary>
        public bool HasRuntimeLogin => !string.IsNullOrWhiteSpace(RuntimeUser) && !string.IsNullOrWhiteSpace(RuntimePassword);

        /// <summary>
        /// Applies the username/password of the enrolled runtime credential to this
        /// connection. Idempotent: calling it again with the same values is a no-op.
        /// Changing the values invalidates and evicts any connection pool that was
        /// built with the previous credentials, so no cached pooled connection keeps
        /// authenticating as a username that no longer exists.
        /// </summary>
        /// <param name="user">Runtime credential username (the login role name).</param>
        /// <param name="password">Runtime credential password (plaintext).</param>
        public void ApplyRuntimeLogin(string user, string password)
        {
            user ??= "";
            password ??= "";

            if (string.Equals(RuntimeUser, user, StringComparison.Ordinal)
                && string.Equals(RuntimePassword, password, StringComparison.Ordinal))
            {
                return;
            }

            string? previousRuntimeConnectionString = _runtimeConnectionString;

            RuntimeUser = user;
            RuntimePassword = password;
            _runtimeConnectionString = null;

            if (!string.IsNullOrWhiteSpace(previousRuntimeConnectionString))
            {
                try
                {
                    NpgsqlConnection.ClearPool(new NpgsqlConnection(previousRuntimeConnectionString));
                }
                catch
                {
                    // Best-effort invalidation: an obsolete pool that cannot be cleared
                    // just means pooled connections may keep the previous login alive
                    // a little longer, which fails safe rather than granting access.
                }
            }
        }

        /// <summary>
        /// Gets the connection string for the runtime user to use for query execution.
        /// Returns null if runtime user is not configured.
        /// </summary>
        /// <returns>Connection string with runtime user credentials, or null if runtime user not configured</returns>
        public string? GetRuntimeConnectionString()
        {
            if (!HasRuntimeLogin)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(_runtimeConnectionString))
            {
                NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder(GetDatabaseConnectionString())
                {
                    Username = RuntimeUser,
                    Password = RuntimePassword
                };

                _runtimeConnectionString = builder.ConnectionString;
            }

            return _runtimeConnectionString;
        }

        /// <summary>
        /// Creates a connection as the owner/bootstrap user, bypassing the runtime credential.
        /// </summary>
        /// <returns>Connection using owner/bootstrap credentials.</returns>
        public DbConnection OpenOwnerConnection()
        {
            return new NpgsqlConnection(GetDatabaseConnectionString());
        }

        public PostgresqlDatabaseConnection()
        {
        }

        public PostgresqlDatabaseConnection(string host, string user, string dbName, string password, string port)
        {
            Host = host;
            User = user;
            Database = dbName;
            Password = password;
            Port = port;
        }

        /// <summary>Fills this connection from supported managed-provider structured credentials.</summary>
        public void ApplyManagedCredentials(ManagedPostgresqlCredentials credentials)
        {
            bool passwordChanged = !string.Equals(Password, credentials.Password, StringComparison.Ordinal);

            ApplyRuntimeLogin(credentials.RuntimeUsername, credentials.RuntimePassword);

            Host = credentials.Host;
            User = credentials.Username;
            Database = credentials.Database;
            Password = credentials.Password;
            Port = credentials.Port;
            UseSSL = credentials.UseSsl;
            RootCertPath = null;
            RootCertText = null;

            string? previousConnectionString = ConnectionString;
            ConnectionString = null;
            _runtimeConnectionString = null;

            if (passwordChanged && !string.IsNullOrWhiteSpace(previousConnectionString))
            {
                try
                {
                    NpgsqlConnection.ClearPool(new NpgsqlConnection(previousConnectionString));
                }
                catch
                {
                    // The stale pool will disappear on restart; do not block startup.
                }
            }
        }

        public bool SetDatabaseConnectionUsingEnvironment(IComponentContext componentContext)
        {
            if (!PlatformConnectionString.TryParse(
                    componentContext.Environment.GetEnv("OBROVIK_INSTANCE_PLATFORM_CONNECTION_STRING"),
                    out NpgsqlConnectionStringBuilder? builder,
                    out string validationMessage))
            {
                Console.WriteLine($"[PostgresqlPlugin] {validationMessage}");
                throw new TalteRexException(
                    ErrorCodes.Get().Database().DATABASE_OBROVIK_CONFIGURATION_MISSING.WithAdditionalInformation(validationMessage));
            }

            ApplyConnectionStringBuilder(builder!);
            return true;
        }

        /// <summary>Applies a parsed platform connection string to this connection.</summary>
        internal void ApplyConnectionStringBuilder(NpgsqlConnectionStringBuilder builder)
        {
            Host = builder.Host ?? "";
            User = builder.Username ?? "";
            Database = builder.Database ?? "";
            Password = builder.Password ?? "";
            Port = builder.Port is > 0 ? builder.Port.ToString() : "5432";
            bool sslRequired = builder.SslMode is SslMode.Require or SslMode.VerifyCA or SslMode.VerifyFull;
            UseSSL = sslRequired;
            _sslMode = builder.SslMode;
            RootCertPath = builder.RootCertificate;
            RootCertText = null;
            ConnectionString = null;
            _runtimeConnectionString = null;
        }

        /// <summary>
        /// Gets the owner/bootstrap connection string.
        /// </summary>
        /// <returns>The owner/bootstrap connection string.</returns>
        public string? GetDatabaseConnectionString()
        {
            if (string.IsNullOrWhiteSpace(ConnectionString))
            {
                string applicationName = Assembly.GetEntryAssembly()!.FullName!;

                NpgsqlConnectionStringBuilder builder = new NpgsqlConnectionStringBuilder
                {
                    Host = Host,
                    Database = Database,
                    Username = User,
                    Password = Password,
                    Port = int.Parse(Port),
                    ApplicationName = applicationName,
                    MaxPoolSize = new PostgresqlDatabaseConstants().MaxPoolSize
                };

                // When SSL is enabled, require SSL. A certificate from RootCertText
                // overrides RootCertPath when both are set, and a configured root
                // certificate or a verifying mode from the connection string is used
                // to verify the server certificate.
                if (UseSSL)
                {
                    builder.SslMode = SslMode.Require;

                    if (!string.IsNullOrWhiteSpace(RootCertPath))
                    {
                        builder.RootCertificate = RootCertPath;
                    }

                    if (!string.IsNullOrWhiteSpace(RootCertText))
                    {
                        string[] lines = RootCertText
                            .Replace("\\n", "\n")
                            .Split("\n");

                        string certFile = Path.GetTempFileName();
                        FileInfo fileInfo = new FileInfo(certFile);
                        fileInfo.Attributes = FileAttributes.Temporary;

                        using (FileStream fs = fileInfo.Open(FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                        {
                            using StreamWriter certContent = new StreamWriter(fs);
                            foreach (string line in lines)
                            {
                                certContent.WriteLine(line);
                            }
                        }

                        builder.RootCertificate = certFile;
                    }

                    if (!string.IsNullOrWhiteSpace(builder.RootCertificate))
                    {
                        builder.SslMode = _sslMode == SslMode.VerifyFull ? SslMode.VerifyFull : SslMode.VerifyCA;
                    }
                    else if (_sslMode is SslMode.VerifyCA or SslMode.VerifyFull)
                    {
                        builder.SslMode = _sslMode;
                    }
                    else
                    {
                        builder.TrustServerCertificate = true;
                    }
                }
                else
                {
                    builder.SslMode = SslMode.Disable;
                }

                ConnectionString = builder.ConnectionString;
            }

            return ConnectionString;
        }

        public DbConnection OpenDatabaseConnection()
        {
            // Runtime operations must use the runtime connection. When runtime login
            // enforcement is active the enrolled credential is used; otherwise (non-
            // enforced components) the runtime connection string falls back to the
            // owner connection string, so this remains backwards-compatible.
            return new NpgsqlConnection(GetRuntimeConnectionString() ?? GetDatabaseConnectionString());
        }
    }
}
