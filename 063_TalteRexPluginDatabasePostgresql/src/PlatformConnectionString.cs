using System;
using Npgsql;

namespace TalteRex.Plugin.Database.Postgresql;

/// <summary>
/// Platform (system-database) connection string validation. Stricter than
/// Npgsql's own parser: postgres:// URLs are normalized and Host, Database,
/// Username and Password must all be present.
///
/// Every message names <see cref="EnvironmentVariableName"/>, echoes the
/// redacted form (host/port/database/user — never the password) or cites the
/// canonical <see cref="ExampleFormat"/>.
/// </summary>
internal static class PlatformConnectionString
{
    /// <summary>
    /// The environment variable that holds the platform connection string.
    /// </summary>
    public const string EnvironmentVariableName = "OBROVIK_INSTANCE_PLATFORM_CONNECTION_STRING";

    /// <summary>Canonical shape with a placeholder secret — used in every message.</summary>
    public const string ExampleFormat =
        "Host=pg.example.com;Port=5432;Database=obrovik;Username=obrovik;Password=<secret>";

    /// <summary>Message for the unset case.</summary>
    public static string MissingVariableMessage() =>
        $"{EnvironmentVariableName} is not set.\n" +
        "  Example: Host=pg.example.com;Port=5432;Database=obrovik;Username=obrovik;Password=<secret>";

    /// <summary>
    /// Message for the set-but-connection-failed case: the redacted values the
    /// platform actually parsed (never the password) plus the exception reason.
    /// </summary>
    public static string FailedMessage(NpgsqlConnectionStringBuilder builder, string reason) =>
        $"{EnvironmentVariableName} is set but the connection failed.\n" +
        $"  {FormatRedacted(builder)}\n" +
        $"  reason: {reason}";

    /// <summary>
    /// The connection minus the password — host/port/database/user.
    /// </summary>
    public static string FormatRedacted(NpgsqlConnectionStringBuilder builder)
    {
        // Missing values print as empty text instead of throwing. A port of zero or less prints as
        // empty, so a line looks like "host=db  port=  database=app  user=u".
        var host = builder.Host ?? "";
        var port = builder.Port > 0 ? builder.Port.ToString() : "";
        var database = builder.Database ?? "";
        var user = builder.Username ?? "";
        return $"host={host}  port={port}  database={database}  user={user}";
    }

    /// <summary>
    /// On success the builder is complete and error is empty. On failure the builder may be empty
    /// or partly filled, and error holds a multi-line message for the operator.
    /// </summary>
    public static bool TryParse(string raw,
        out NpgsqlConnectionStringBuilder builder, out string error)
    {
        // Both out values are assigned before any early return, so callers always get a non-null
        // builder and string.
        builder = new NpgsqlConnectionStringBuilder();
        error = "";

        // Unset or empty: fail with a message naming the variable; no fallback.
        if (string.IsNullOrWhiteSpace(raw))
        {
            error = MissingVariableMessage();
            return false;
        }

        // Keyword/value input passes through trimmed. URL input becomes keyword/value text, so a
        // single parse step handles both forms.
        var normalized = Normalize(raw);

        try
        {
            // The catch covers any exception from the Npgsql parser, such as an unknown keyword or
            // a malformed pair, and reports its message.
            builder = new NpgsqlConnectionStringBuilder(normalized);
        }
        catch (Exception e)
        {
            // The set-but-unparseable variant: names the variable, reports
            // the parse reason, and cites the canonical example format.
            error = $"{EnvironmentVariableName} is set but could not be parsed.\n" +
                    $"  reason: {e.Message}\n" +
                    $"  Example: {ExampleFormat}";
            return false;
        }

        // An empty password is missing — deliberately STRICTER than Npgsql,
        // which accepts "Password=" without mention.
        if (string.IsNullOrWhiteSpace(builder.Host) ||
            string.IsNullOrWhiteSpace(builder.Database) ||
            string.IsNullOrWhiteSpace(builder.Username) ||
            string.IsNullOrWhiteSpace(builder.Password))
        {
            // Redacted echo of what was parsed (host/port/database/user — the
            // password never appears), naming the variable and citing the
            // canonical format.
            error = $"{EnvironmentVariableName} is set but is missing host, database, username, or password.\n" +
                    $"  {FormatRedacted(builder)}\n" +
                    $"  Example: {ExampleFormat}";
            return false;
        }

        // A URL without a port already gets 5432 in Normalize. This covers keyword input whose
        // parsed port is zero or negative.
        if (builder.Port <= 0)
        {
            builder.Port = 5432;
        }

        return true;
    }

    /// <summary>
    /// `postgres://` / `postgresql://` → Npgsql keyword/value form. Percent
    /// escapes in the user-info are decoded, `sslmode=verify-full`/`verify-ca`
    /// map onto the matching verifying modes, `sslmode=disable` keeps SSL off, and
    /// other `sslmode`/`ssl=true` query flags map onto `SslMode.Require` with
    /// `TrustServerCertificate`.
    /// </summary>
    private static string Normalize(string raw)
    {
        // Surrounding whitespace is dropped first, so the scheme test and the URI parse both see
        // the bare value.
        var trimmed = raw.Trim();

        if (!(trimmed.StartsWith("postgres://", StringComparison.OrdinalIgnoreCase) ||
              trimmed.StartsWith("postgresql://", StringComparison.OrdinalIgnoreCase)))
        {
            return trimmed;
        }

        // A prefixed string that System.Uri cannot parse is passed on as it stands, and the Npgsql
        // parser in TryParse then accepts or rejects it.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            return trimmed;
        }

        string user = "";
        string pass = "";
        if (!string.IsNullOrWhiteSpace(uri.UserInfo))
        {
            // The user-info is split at the first colon only, so a password that contains ':'
            // stays whole. Unescaping runs after the split, so "u%3Ax:p" yields the user "u:x" and
            // the password "p".
            var parts = uri.UserInfo.Split(':', 2);
            if (parts.Length > 0)
            {
                user = Uri.UnescapeDataString(parts[0]);
            }
            if (parts.Length > 1)
            {
                pass = Uri.UnescapeDataString(parts[1]);
            }
        }

        var port = uri.Port > 0 ? uri.Port : 5432;
        // "/app" becomes "app". A URL with no path gives an empty database, which TryParse then
        // rejects as missing.
        var database = uri.AbsolutePath.Trim('/');

        var npgsqlBuilder = new NpgsqlConnectionStringBuilder
        {
            Host = uri.Host,
            Port = port,
            Database = database,
            Username = user,
            Password = pass
        };

        var query = uri.Query.TrimStart('?');
        // This is a substring test on the raw query. sslmode=verify-full and sslmode=verify-ca
        // select the matching verifying modes; sslmode=disable leaves SSL off; any other sslmode=
        // value and ssl=true both select Require. Other query parameters are dropped.
        if (query.Contains("sslmode=verify-full", StringComparison.OrdinalIgnoreCase))
        {
            npgsqlBuilder.SslMode = SslMode.VerifyFull;
        }
        else if (query.Contains("sslmode=verify-ca", StringComparison.OrdinalIgnoreCase))
        {
            npgsqlBuilder.SslMode = SslMode.VerifyCA;
        }
        else if ((query.Contains("sslmode=", StringComparison.OrdinalIgnoreCase) &&
                  !query.Contains("sslmode=disable", StringComparison.OrdinalIgnoreCase)) ||
            query.Contains("ssl=true", StringComparison.OrdinalIgnoreCase))
        {
            npgsqlBuilder.SslMode = SslMode.Require;
            npgsqlBuilder.TrustServerCertificate = true;
        }

        return npgsqlBuilder.ConnectionString;
    }
}
