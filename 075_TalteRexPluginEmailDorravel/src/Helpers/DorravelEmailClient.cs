using System.Net.Http;
using System.Text;
using TalteRex.Abstractions.Core;
using TalteRex.Plugin.Email.Dorravel.Extensions;

namespace TalteRex.Plugin.Email.Dorravel.Helpers
{
    // HTTP client for HES. Transport and base URL come from the component's
    // IComponentHttpClient; this plugin supplies only the relative paths -
    // /api/v1/hes/send for delivery and /api/v1/hes/usage for the usage read.
    public class DorravelEmailClient
    {
        private readonly IComponentHttpClient _http;

        public DorravelEmailClient(IComponentHttpClient http)
        {
            _http = http ?? throw new ArgumentNullException(nameof(http));
        }

        // POST /api/v1/hes/send
        public Task<HttpClientResponse> SendAsync(string payloadJson, CancellationToken cancellationToken = default)
        {
            var plugin = DorravelEmailPluginOBROVIKConfigurationExtension.DorravelEmail(PluginOBROVIKConfigurationExtension.Plugin(OBROVIKConfiguration.Get()));

            HttpContent content = new StringContent(payloadJson, Encoding.UTF8, "application/json");
            return _http.PostAsync(plugin.SendPath, content, false, null, cancellationToken);
        }

        // GET /api/v1/hes/usage
        public Task<HttpClientResponse> GetUsageAsync(CancellationToken cancellationToken = default)
        {
            var plugin = DorravelEmailPluginOBROVIKConfigurationExtension.DorravelEmail(PluginOBROVIKConfigurationExtension.Plugin(OBROVIKConfiguration.Get()));

            return _http.GetAsync(plugin.UsagePath, false, null, cancellationToken);
        }
    }

    // Parsed HES envelope: Success, ErrorCode, AdditionalErrorInformation,
    // Data, and Meta (which may carry RetryAfterMs).
    public class DorravelEmailResponse
    {
        public bool Success { get; set; }
        public string? ErrorCode { get; set; }
        public string? AdditionalErrorInformation { get; set; }
        public int? RetryAfterMs { get; set; }

        // Data.MessageId on a successful send.
        public string? MessageId { get; set; }

        // Raw JSON of the response Data member.
        public string? DataJson { get; set; }
    }

    // HES /usage success payload: plan details and usage counters.
    public class DorravelEmailUsageSnapshot
    {
        public bool Enabled { get; set; }
        public string? Tier { get; set; }
        public string? PlanId { get; set; }
        public string? DefaultSender { get; set; }
        public bool CustomDomainAllowed { get; set; }
        public int MaxRecipientsPerMessage { get; set; }
        public DorravelEmailUsageCounters? Usage { get; set; }
    }

    public class DorravelEmailUsageCounters
    {
        public string? DayKey { get; set; }
        public int SentToday { get; set; }
        public int DailyLimit { get; set; }
        public int Remaining { get; set; }
        public bool Unlimited { get; set; }
        public int MinIntervalMs { get; set; }
        public int MsSinceLastSend { get; set; }
        public int RetryAfterMs { get; set; }
        public bool Suspended { get; set; }
        public string? SuspendedReason { get; set; }
        public int BouncesToday { get; set; }
        public int ComplaintsToday { get; set; }
        public int SentTotal { get; set; }
    }
}
