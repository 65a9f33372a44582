/*
 * Gets database credentials for a managed workspace from a licensing service and keeps the first
 * good answer in memory. FetchCredentialsAsync checks the workspace context and returns the cached
 * value if there is one. Otherwise it sends a GET with the instance token, unwraps the service's
 * result envelope and passes its data to ParseCredentials, which reads either a connection URL or
 * separate fields. Every failure goes through LogAndFail or the catch block, so callers get a
 * result object, not an exception.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Plugin.Database.Postgresql.Models;

namespace TalteRex.Plugin.Database.Postgresql.Managed;

public sealed class ManagedPostgresqlCredentialsClient : IManagedPostgresqlCredentialsClient
{
    private const string LicensingBaseUrl = "https://licensing.example/api/workspaces";
    private readonly ITalteRexContext _workspaceContext;
    /// <summary>
    /// Set only after a fully parsed response, so a failed fetch leaves it null and the next call
    /// asks the service again.
    /// </summary>
    private ManagedPostgresqlCredentials? _cachedCredentials;

    public ManagedPostgresqlCredentialsClient(ITalteRexContext workspaceContext)
    {
        _workspaceContext = workspaceContext;
    }

    public bool IsManaged => _workspaceContext.IsManaged;

    public ManagedPostgresqlCredentials? GetCachedCredentials() => _cachedCredentials;

    public async Task<APIResult> FetchCredentialsAsync()
    {
        if (!_workspaceContext.IsManaged)
        {
            return LogAndFail("Workspace is not managed.");
        }

        if (string.IsNullOrWhiteSpace(_workspaceContext.InstanceId))
        {
            return LogAndFail("OBROVIK_INSTANCE_ID is not configured.");
        }

        if (string.IsNullOrWhiteSpace(_workspaceContext.InstanceJwt))
        {
            return LogAndFail("OBROVIK_INSTANCE_JWT is not configured.");
        }

        // The context checks run before the cache lookup, so cached credentials are never returned
        // once the workspace is unmanaged or missing its identifiers.
        if (_cachedCredentials != null)
        {
            return CoreSuccessCode.Core(SuccessCodes.Get()).CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult(_cachedCredentials);
        }

        try
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-OBROVIK-Token", _workspaceContext.InstanceJwt);

            var url = $"{LicensingBaseUrl}/{_workspaceContext.InstanceId}/db-credentials";
            var response = await http.GetAsync(url);
            var responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                return LogAndFail($"Failed to fetch managed database credentials: {(int)response.StatusCode} {responseContent}");
            }

            var result = JsonSerializer.Deserialize<APIResult>(responseContent);
            // The service wraps credentials in the same result envelope; if that envelope reports
            // failure, it is returned to the caller unchanged and its own message is logged.
            if (result == null || !result.Success || result.Data == null)
            {
                return LogAndFail(result?.Message ?? "Invalid licensing API response.", result ?? GenericErrorCode.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult("Invalid licensing API response."));
            }

            var credentials = ParseCredentials(result.Data);

            if (credentials == null)
            {
                return LogAndFail("Invalid managed database credentials payload.");
            }

            _cachedCredentials = credentials;

            return CoreSuccessCode.Core(SuccessCodes.Get()).CONFIGURATION_VALIDATION_SUCCESS.GetAPIResult(credentials);
        }
        catch (Exception ex)
        {
            // Network errors and malformed JSON, including parse errors thrown inside
            // ParseCredentials, end up here as a generic error carrying the exception message.
            Console.WriteLine($"[PostgresqlPlugin] FetchCredentialsAsync failed — {ex.Message}");
            return GenericErrorCode.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Returns the supplied result, or a generic error built from the message when none is given.
    /// </summary>
    private static APIResult LogAndFail(string message, APIResult? result = null)
    {
        Console.WriteLine($"[PostgresqlPlugin] FetchCredentialsAsync failed — {message}");
        return result ?? GenericErrorCode.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult(message);
    }

    private static ManagedPostgresqlCredentials? ParseCredentials(object data)
    {
        // If ToString returns null, the fallback empty object has none of the required fields, so
        // the method returns null.
        var json = data.ToString() ?? "{}";
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var connectionUrl = GetStringProperty(
            root,
            "Url",
            "ConnectionString",
            "connectionUrl",
            "DatabaseUrl");

        if (!string.IsNullOrWhiteSpace(connectionUrl) &&
            Uri.TryCreate(connectionUrl, UriKind.Absolute, out var uri))
        {
            // A port that Uri reports as zero or negative falls back to 5432.
            var port = uri.Port > 0 ? uri.Port : 5432;
            var database = uri.AbsolutePath.Trim('/');
            var username = "";
            var password = "";

            if (!string.IsNullOrWhiteSpace(uri.UserInfo))
            {
                // Splitting at the first colon only keeps any later colons inside the password.
                var userInfoParts = uri.UserInfo.Split(':', 2);
                if (userInfoParts.Length >= 1)
                {
                    username = Uri.UnescapeDataString(userInfoParts[0]);
                }
                if (userInfoParts.Length >= 2)
                {
                    password = Uri.UnescapeDataString(userInfoParts[1]);
                }
            }

            return new ManagedPostgresqlCredentials
            {
                Host = uri.Host,
                Port = port.ToString(),
                Database = database,
                Username = username,
                Password = password,
                UseSsl = (connectionUrl.Contains("sslmode=", StringComparison.OrdinalIgnoreCase) &&
                          !connectionUrl.Contains("sslmode=disable", StringComparison.OrdinalIgnoreCase)) ||
                         connectionUrl.Contains("ssl=true", StringComparison.OrdinalIgnoreCase)
            };
        }

        var host = GetStringProperty(root, "Host", "host");
        var port2 = GetStringProperty(root, "Port", "port");
        var database2 = GetStringProperty(root, "Database", "Name", "database", "name", "DbName");
        var username2 = GetStringProperty(root, "Username", "User", "username", "user");
        var password2 = GetStringProperty(root, "Password", "password");

        // Unlike the URL form, every field is required here, so one blank value rejects the whole
        // payload.
        if (string.IsNullOrWhiteSpace(host) ||
            string.IsNullOrWhiteSpace(port2) ||
            string.IsNullOrWhiteSpace(database2) ||
            string.IsNullOrWhiteSpace(username2) ||
            string.IsNullOrWhiteSpace(password2))
        {
            return null;
        }

        var useSslRaw = GetStringProperty(root, "UseSsl", "UseSSL", "useSsl", "ssl");
        // A missing value, or anything other than a case-insensitive "true", means no SSL.
        var useSsl = string.Equals(useSslRaw, "true", StringComparison.OrdinalIgnoreCase);

        return new ManagedPostgresqlCredentials
        {
            Host = host,
            Port = port2,
            Database = database2,
            Username = username2,
            Password = password2,
            UseSsl = useSsl
        };
    }

    /// <summary>
    /// Tries the names in order and returns the first present, non-blank value, or null if none
    /// matches. Lookups are case-sensitive, which is why callers list several spellings. Non-string
    /// values come back as text, so a numeric 5432 becomes "5432".
    /// </summary>
    private static string? GetStringProperty(JsonElement data, params string[] names)
    {
        foreach (var name in names)
        {
            if (!data.TryGetProperty(name, out var value))
            {
                continue;
            }

            var stringValue = value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : value.ToString();

            if (!string.IsNullOrWhiteSpace(stringValue))
            {
                return stringValue;
            }
        }

        return null;
    }
}
