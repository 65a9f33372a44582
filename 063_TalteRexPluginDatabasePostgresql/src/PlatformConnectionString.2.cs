using System;
using Npgsql;

namespace TalteRex.Plugin.Database.Postgresql;

/// <summary>
/// Parses and validates the platform PostgreSQL connection string read from
/// <c>OBROVIK_INSTANCE_PLATFORM_CONNECTION_STRING</c>, in key/value or postgres:// URI form.
/// </summary>
internal static class PlatformConnectionString
{
    public const string EnvironmentVariableName = "OBROVIK_INSTANCE_PLATFORM_CONNECTION_STRING";
    public const string ExampleFormat =
        "Host=pg.example.com;Port=5432;Database=obrovik;Username=obrovik;Password=<secret>";

    public static string MissingVariableMessage() =>
        $"{EnvironmentVariableName} is not set.\n  Example: {ExampleFormat}";

    public static string FailedMessage(NpgsqlConnectionStringBuilder builder, string reason) =>
        $"{EnvironmentVariableName} is set but the connection failed.\n  {FormatRedacted(builder)}\n  reason: {reason}";

    public static string FormatRedacted(NpgsqlConnectionStringBuilder builder)
    {
        var host = builder.Host ?? "";
        // A port of zero or below prints as empty rather than as a number.
        var port = builder.Port > 0 ? builder.Port.ToString() : "";
        var db = builder.Database ?? "";
        var user = builder.Username ?? "";
        return $"host={host}  port={port}  database={db}  user={user}";
    }

    public static bool TryParse(string? raw, out NpgsqlConnectionStringBuilder builder, out string error)
    {
        // The out builder is assigned on every path, including failures, so callers never receive
        // null.
        builder = new NpgsqlConnectionStringBuilder();
        error = "";

        if (string.IsNullOrWhiteSpace(raw))
        {
            error = MissingVariableMessage();
            return false;
        }

        var normalized = Normalize(raw);

        // Exceptions from Npgsql for malformed text are turned into a parse error instead of
        // propagating.
        try
        {
            builder = new NpgsqlConnectionStringBuilder(normalized);
        }
        catch (Exception ex)
        {
            error = $"{EnvironmentVariableName} is set but could not be parsed.\n  reason: {ex.Message}\n  Example: {ExampleFormat}";
            return false;
        }

        if (string.IsNullOrWhiteSpace(builder.Host)
            || string.IsNullOrWhiteSpace(builder.Database)
            || string.IsNullOrWhiteSpace(builder.Username)
            || string.IsNullOrWhiteSpace(builder.Password))
        {
            error =
                $"{EnvironmentVariableName} is set but is missing host, database, username, or password.\n  {FormatRedacted(builder)}\n  Example: {ExampleFormat}";
            return false;
        }

        // The default port is filled only after validation, so a missing port never causes a
        // failure.
        if (builder.Port <= 0)
            builder.Port = 5432;

        return true;
    }

    private static string Normalize(string raw)
    {
        var trimmed = raw.Trim();
        var isUri = trimmed.StartsWith("postgres://", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("postgresql://", StringComparison.OrdinalIgnoreCase);
        if (!isUri)
            return trimmed;

        // An unparseable URI is returned untouched, so Npgsql then rejects it and TryParse reports
        // a parse error.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
            return trimmed;

        var user = "";
        var password = "";
        if (!string.IsNullOrWhiteSpace(uri.UserInfo))
        {
            // Splitting on the first colon only keeps any later colons in the password, so
            // "app:p%3Aw" gives user "app" and password "p:w".
            var parts = uri.UserInfo.Split(':', 2);
            if (parts.Length > 0)
                user = Uri.UnescapeDataString(parts[0]);
            if (parts.Length > 1)
                password = Uri.UnescapeDataString(parts[1]);
        }

        // Uri knows no default port for these schemes, so a URI without a port reports -1 and
        // falls back to 5432.
        var port = uri.Port > 0 ? uri.Port : 5432;
        // The database comes from the path with its slashes removed. For example, "/obrovik" gives
        // "obrovik".
        var database = uri.AbsolutePath.Trim('/');
        var npgsql = new NpgsqlConnectionStringBuilder
        {
            Host = uri.Host,
            Port = port,
            Database = database,
            Username = user,
            Password = password,
        };

        var query = uri.Query.TrimStart('?');
        // SSL mode is set only when the query mentions it; otherwise Npgsql's default stays.
        if (query.Contains("sslmode=", StringComparison.OrdinalIgnoreCase)
            || query.Contains("ssl=true", StringComparison.OrdinalIgnoreCase))
        {
            npgsql.SslMode = ParseSslMode(query);
        }

        return npgsql.ConnectionString;
    }

    private static SslMode ParseSslMode(string query)
    {
        // Hyphens are removed before a case-insensitive enum parse, so sslmode=verify-full maps to
        // VerifyFull. The first sslmode value that parses wins.
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            if (kv.Length == 2
                && string.Equals(kv[0], "sslmode", StringComparison.OrdinalIgnoreCase)
                && Enum.TryParse<SslMode>(Uri.UnescapeDataString(kv[1]).Replace("-", "", StringComparison.Ordinal), true, out var mode))
                return mode;
        }
        // Reached for ssl=true without an sslmode pair, or when no sslmode value names a known
        // mode.
        return SslMode.Require;
    }
}
