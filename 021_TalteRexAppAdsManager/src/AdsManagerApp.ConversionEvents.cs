/*
 * Turns an upload request into raw bytes, and sends one conversion event to a project's Meta
 * pixel. MediaBytes prefers Url over ContentBase64: it downloads https links through DownloadMedia
 * and decodes base64 locally, returning a source host only for links. ReadJSONAsync parses the
 * JSON request and checks EventName and EventId. It then resolves the project and its Meta client,
 * requires a pixel id, builds user_data and custom_data, drops null entries, and posts a
 * one-element data array to the pixel's events edge. Any exception inside it goes to
 * HandleInternal instead of propagating.
 */
using System.Runtime.CompilerServices;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;

using Microsoft.AspNetCore.Http;

using TalteRex.Abstractions.Core;
using TalteRex.App.AdsManager.Helpers;
using TalteRex.App.AdsManager.Interfaces;
using TalteRex.App.AdsManager.Meta;
using TalteRex.App.AdsManager.Models;


namespace TalteRex.App.AdsManager
{
    /// <summary>
    /// Ads Manager — a Meta (Facebook &amp; Instagram) Ads manager.
    /// </summary>
    public partial class AdsManagerApp : TalteRexAppBase, IAdsManagerApp
    {
        // ---------------------------------------------------------------------------------
        // media
        // ---------------------------------------------------------------------------------

        /// <summary>Resolve the media into bytes: Url (an https reference) is used first,
        /// otherwise ContentBase64.</summary>
        private async Task<(byte[] bytes, string sourceHost)> MediaBytes(UploadMediaModel input)
        {
            if (!string.IsNullOrWhiteSpace(input.Url))
            {
                if (!Uri.TryCreate(input.Url.Trim(), UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttps)
                    throw Fail(ErrorCodes.Get().AdsManagerApp().DATA_NOT_VALID, "Url");
                // Url wins even when ContentBase64 is also set; the host is returned with the
                // bytes, while the base64 branch returns null for it.
                return (await DownloadMedia(uri), uri.Host);
            }
            if (!string.IsNullOrWhiteSpace(input.ContentBase64))
            {
                string data = input.ContentBase64.Trim();
                int comma = data.IndexOf(',');
                // A data URI keeps only the text after its first comma, so
                // "data:image/png;base64,AAAA" becomes "AAAA"; input without the "data:" prefix is
                // decoded whole.
                if (data.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0) data = data.Substring(comma + 1);
                // Malformed base64 surfaces as DATA_NOT_VALID naming ContentBase64 rather than as
                // a raw FormatException.
                try { return (Convert.FromBase64String(data), null); }
                catch (FormatException) { throw Fail(ErrorCodes.Get().AdsManagerApp().DATA_NOT_VALID, "ContentBase64"); }
            }
            // Reached only when both fields are null, empty or whitespace.
            throw Fail(ErrorCodes.Get().AdsManagerApp().REQUIRED_FIELD_MISSING, "Url");
        }

        // ---------------------------------------------------------------------------------
        // conversion events (server-side sends)
        // ---------------------------------------------------------------------------------

        /// <summary>Send one server-side conversion event to the project's Meta pixel. Personal
        /// identifiers are hashed; the client IP and user agent fall back to the current request.</summary>
        public async Task<APIResult> ReadJSONAsync(object obj)
        {
            try
            {
                SendConversionEventModel input = AdsManagerJson.Read<SendConversionEventModel>(obj);
                // A null result from AdsManagerJson.Read fails as DATA_NOT_VALID before any field
                // is read.
                if (input == null) throw Fail(ErrorCodes.Get().AdsManagerApp().DATA_NOT_VALID);

                if (string.IsNullOrWhiteSpace(input.EventName)) throw Fail(ErrorCodes.Get().AdsManagerApp().REQUIRED_FIELD_MISSING, "EventName");
                if (string.IsNullOrWhiteSpace(input.EventId)) throw Fail(ErrorCodes.Get().AdsManagerApp().REQUIRED_FIELD_MISSING, "EventId");

                // EventName and EventId are checked before ResolveProject, and the pixel id only
                // after RequireClient, because it is read from the client's credentials.
                ProjectScope scope = await ResolveProject(input.ProjectId);
                MetaClient meta = RequireClient(scope);
                if (string.IsNullOrWhiteSpace(meta.Credentials.PixelId)) throw Fail(ErrorCodes.Get().AdsManagerApp().NOT_CONFIGURED, "PixelId");

                // Outside a request http stays null, so the IP and user agent fall back to null
                // and are then dropped from user_data.
                HttpContext http = _contextAccessor?.HttpContext;
                // When EventTime is absent or ToDate yields null, the event is stamped with the
                // current UTC time.
                DateTime when = AdsManagerJson.ToDate(input.EventTime) ?? DateTime.UtcNow;

                var userData = new Dictionary<string, object>
                {
                    ["em"] = HashList(input.Email?.Trim().ToLowerInvariant()),
                    ["ph"] = HashList(new string((input.Phone ?? "").Where(char.IsDigit).ToArray())),
                    ["external_id"] = HashList(input.ExternalId?.Trim().ToLowerInvariant()),
                    // raw, unhashed — Meta uses these for match-rate
                    ["client_ip_address"] = Blank(input.ClientIpAddress) ?? http?.Connection.RemoteIpAddress?.ToString(),
                    ["client_user_agent"] = Blank(input.ClientUserAgent) ?? Blank(http?.Request.Headers.UserAgent.ToString()),
                    ["fbp"] = Blank(input.Fbp),
                    ["fbc"] = Blank(input.Fbc)
                };

                var customData = new Dictionary<string, object>();
                // custom_data is filled only when Value is set; a missing Currency then defaults
                // to "PKR", and " usd" becomes "USD".
                if (input.Value != null)
                {
                    customData["value"] = input.Value;
                    customData["currency"] = (input.Currency ?? "PKR").Trim().ToUpperInvariant();
                }

                // event_time is sent as Unix seconds; custom_data stays null when empty, so it is
                // removed along with the other null entries before serialising.
                var evt = new Dictionary<string, object>
                {
                    ["event_name"] = input.EventName.Trim(),
                    ["event_time"] = new DateTimeOffset(when).ToUnixTimeSeconds(),
                    ["event_id"] = input.EventId.Trim(),
                    ["action_source"] = "website",
                    ["event_source_url"] = Blank(input.EventSourceUrl),
                    ["user_data"] = userData.Where(pair => pair.Value != null).ToDictionary(pair => pair.Key, pair => pair.Value),
                    ["custom_data"] = customData.Count > 0 ? customData : null
                };

                // data is a JSON array holding this single event; test_event_code is passed even
                // when it is null.
                var settings = new Dictionary<string, string>
                {
                    ["data"] = System.Text.Json.JsonSerializer.Serialize(new[] { evt.Where(pair => pair.Value != null).ToDictionary(pair => pair.Key, pair => pair.Value) }),
                    ["test_event_code"] = Blank(input.TestEventCode)
                };

                JsonElement response = await meta.Post(meta.Credentials.PixelId + "/events", settings);

                // EventsReceived falls back to 0 when the reply lacks events_received or the value
                // is not an int32; Test reports whether a test event code was sent.
                return SuccessCodesExtensions.GetAPIResult(SuccessCodes.Get().AdsManagerApp().EVENT_SENT, new Dictionary<string, object>
                {
                    ["EventsReceived"] = response.TryGetProperty("events_received", out JsonElement received) && received.TryGetInt32(out int count) ? count : 0,
                    ["FbTraceId"] = AdsManagerJson.Prop(response, "fbtrace_id"),
                    ["Test"] = !string.IsNullOrWhiteSpace(input.TestEventCode)
                });
            }
            catch (Exception ex) { return HandleInternal(ex); }
        }

        /// <summary>What a publish attempt resolved to.</summary>
        private enum PublishOutcome
        {
            Done,
            Waiting
        }
    }
}
