/*
 * Request shapes for syncing, job runs, campaign and report queries, daily report sending and
 * server-side conversion events. Every shape except the job run is keyed by project id. Dates,
 * days and periods are plain strings, and every field is nullable, so nothing here parses, bounds
 * or requires a value.
 */
namespace TalteRex.App.AdsManager.Models
{
    public class SyncNowModel
    {
        public string? ProjectId { get; set; }
        /// <summary>
        /// Nothing bounds Days here, so null, zero or negative counts are accepted as sent.
        /// </summary>
        public int? Days { get; set; }
    }

    public class RunJobModel
    {
        public string? Mode { get; set; }
    }

    public class GetCampaignsModel
    {
        public string? ProjectId { get; set; }
        public string? Since { get; set; }
        public string? Until { get; set; }
    }

    public class GetCampaignDetailModel
    {
        public string? ProjectId { get; set; }
        public string? MetaCampaignId { get; set; }
        public string? Since { get; set; }
        public string? Until { get; set; }
        /// <summary>
        /// IncludeLive is nullable, so an omitted flag differs from an explicit false.
        /// </summary>
        public bool? IncludeLive { get; set; }
    }

    public class GetReportsModel
    {
        public string? ProjectId { get; set; }
        public string? Period { get; set; }
        public int? Limit { get; set; }
    }

    public class SendDailyReportModel
    {
        public string? ProjectId { get; set; }
        public string? Day { get; set; }
        public bool? Email { get; set; }
        public bool? Resend { get; set; }
    }

    /// <summary>
    /// Send a server-side conversion event.
    /// </summary>
    public class SendConversionEventModel
    {
        public string? ProjectId { get; set; }

        public string? EventName { get; set; }
        public string? EventId { get; set; }

        /// <summary>
        /// EventTime is kept as a string, and this shape fixes no time format for it.
        /// </summary>
        public string? EventTime { get; set; }

        public string? EventSourceUrl { get; set; }

        /// <summary>
        /// Email, Phone and ExternalId are taken exactly as given; this shape does no hashing or
        /// normalizing.
        /// </summary>
        public string? Email { get; set; }
        public string? Phone { get; set; }
        public string? ExternalId { get; set; }

        public string? ClientIpAddress { get; set; }
        public string? ClientUserAgent { get; set; }
        public string? Fbp { get; set; }
        public string? Fbc { get; set; }

        /// <summary>
        /// Value is decimal so amounts keep exact digits, while Currency is free text with no code
        /// check here.
        /// </summary>
        public decimal? Value { get; set; }
        public string? Currency { get; set; }

        public string? TestEventCode { get; set; }
    }
}
