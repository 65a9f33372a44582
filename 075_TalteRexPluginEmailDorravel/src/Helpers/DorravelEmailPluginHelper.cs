/*
 * Holds the stateless JSON and policy logic behind the plugin: building the send payload, counting
 * recipients, reading the HES envelope and usage body with System.Text.Json, and mapping error
 * codes to a retry policy. ParseEnvelope does not throw on malformed JSON; it returns a default
 * envelope whose fields are filled only from members of the expected JSON type. SendEmailAsync
 * feeds ParseEnvelope's ErrorCode into ClassifyFailure to choose between retrying and returning.
 */
using System.Text.Json;
using TalteRex.Abstractions.Providers.Email;

namespace TalteRex.Plugin.Email.Dorravel.Helpers
{
    public static class DorravelEmailPluginHelper
    {
        // HES JSON body (PascalCase). Optional members are omitted when the
        // request doesn't carry them.
        public static string BuildSendPayload(EmailRequest request)
        {
            // Body fills both Html and Text, which is why validation doubles its length. To is
            // always written, while From, FromName, Cc and Bcc appear only when set.
            var model = new Dictionary<string, object?>
            {
                ["To"] = request.Receivers,
                ["Subject"] = request.Subject,
                ["Html"] = request.Body,
                ["Text"] = request.Body
            };

            if (!string.IsNullOrWhiteSpace(request.SenderEmail))
            {
                model["From"] = request.SenderEmail;
            }

            if (!string.IsNullOrWhiteSpace(request.FromName))
            {
                model["FromName"] = request.FromName;
            }

            if (request.Cc != null && request.Cc.Count > 0)
            {
                model["Cc"] = request.Cc;
            }

            if (request.Bcc != null && request.Bcc.Count > 0)
            {
                model["Bcc"] = request.Bcc;
            }

            // Dictionary keys are written as given, so member names stay PascalCase without any
            // naming-policy options.
            return JsonSerializer.Serialize(model);
        }

        public static int CountRecipients(EmailRequest request)
        {
            // Null lists count as zero; entries are counted, not distinct addresses.
            return (request.Receivers?.Count ?? 0) + (request.Cc?.Count ?? 0) + (request.Bcc?.Count ?? 0);
        }

        // Parses the HES envelope: Success, ErrorCode, AdditionalErrorInformation,
        // Data, Meta. A body that isn't HES JSON (e.g. a bare infra 413) degrades
        // to Success=false; callers then synthesize a code from the HTTP status.
        public static DorravelEmailResponse ParseEnvelope(string? json)
        {
            var parsed = new DorravelEmailResponse();

            // Null or blank bodies return the default envelope: Success false and every other
            // member null.
            if (string.IsNullOrWhiteSpace(json))
            {
                return parsed;
            }

            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;

                // A JSON array or scalar root is not an envelope and also gives the default.
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return parsed;
                }

                if (root.TryGetProperty("Success", out var success) && (success.ValueKind == JsonValueKind.True || success.ValueKind == JsonValueKind.False))
                {
                    parsed.Success = success.GetBoolean();
                }

                if (root.TryGetProperty("ErrorCode", out var errorCode) && errorCode.ValueKind == JsonValueKind.String)
                {
                    parsed.ErrorCode = errorCode.GetString();
                }

                if (root.TryGetProperty("AdditionalErrorInformation", out var info) && info.ValueKind == JsonValueKind.String)
                {
                    parsed.AdditionalErrorInformation = info.GetString();
                }

                if (root.TryGetProperty("Meta", out var meta) && meta.ValueKind == JsonValueKind.Object)
                {
                    // RetryAfterMs stays null when it is a string, fractional or outside the Int32
                    // range, e.g. 1500.5 or "1500".
                    if (meta.TryGetProperty("RetryAfterMs", out var retryAfter) && retryAfter.ValueKind == JsonValueKind.Number && retryAfter.TryGetInt32(out var retryMs))
                    {
                        parsed.RetryAfterMs = retryMs;
                    }
                }

                if (root.TryGetProperty("Data", out var data) && data.ValueKind == JsonValueKind.Object)
                {
                    // Raw text of the Data member, not re-serialized.
                    parsed.DataJson = data.GetRawText();
                    // MessageId is read only when Data is an object, so a success whose Data is
                    // missing yields a null MessageId.
                    if (data.TryGetProperty("MessageId", out var messageId) && messageId.ValueKind == JsonValueKind.String)
                    {
                        parsed.MessageId = messageId.GetString();
                    }
                }
            }
            catch (JsonException)
            {
                // Not the HES JSON envelope.
            }

            return parsed;
        }

        // Retry classification keyed on the exact HES error code; unlisted
        // codes fall through to NoRetry (returned verbatim).
        public static DorravelEmailRetryPolicy ClassifyFailure(string? errorCode)
        {
            // Matching is exact and case-sensitive; a null code, as from a non-JSON body, maps to
            // NoRetry.
            switch (errorCode)
            {
                case "HES_RATE_LIMITED":
                    return DorravelEmailRetryPolicy.RateLimited;

                case "HES_THROTTLED":
                case "HES_UPSTREAM_ERROR":
                case "HES_UPSTREAM_UNAVAILABLE":
                case "CANNOT_SEND_EMAIL":
                    return DorravelEmailRetryPolicy.Backoff;

                // Platform incidents are not retried.
                case "HES_SENDING_PAUSED":
                case "HES_NOT_CONFIGURED":
                case "HES_IDENTITY_UNVERIFIED":
                    // SendEmailAsync retries only RateLimited and Backoff, so PlatformIncident
                    // returns at once just like NoRetry.
                    return DorravelEmailRetryPolicy.PlatformIncident;

                default:
                    return DorravelEmailRetryPolicy.NoRetry;
            }
        }

        // HES /usage envelope: { Success, Data: { Usage: { ... }, DefaultSender, ... } }.
        // A failure envelope returns null so the caller surfaces the raw
        // response / error code instead.
        public static DorravelEmailUsageSnapshot? ParseUsage(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;

                // A missing Success member is not treated as failure; only an explicit false
                // returns null.
                if (root.TryGetProperty("Success", out var success) && success.ValueKind == JsonValueKind.False)
                {
                    return null;
                }

                if (!root.TryGetProperty("Data", out var data) || data.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                // Only the Data object is bound to the snapshot; members it lacks keep defaults
                // such as 0, false or null.
                return JsonSerializer.Deserialize<DorravelEmailUsageSnapshot>(data.GetRawText(), DorravelEmailPluginHelper._usageJsonOptions);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        // Case-insensitive so the wire names bind regardless of casing.
        private static readonly JsonSerializerOptions _usageJsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };
    }

    // Retry classification used by SendEmailAsync.
    public enum DorravelEmailRetryPolicy
    {
        /// <summary>
        /// Member order sets the underlying values 0 to 3, so NoRetry is the enum's default value.
        /// </summary>
        NoRetry,
        RateLimited,
        Backoff,
        PlatformIncident
    }
}
