/*
 * Stand-in for the SES client library (AWSSDK.SimpleEmail, which is not served), holding only the
 * members the SES e-mail plugin calls. Credentials and regions come from the served AWSSDK.Core.
 * Instead of reaching the cloud service it does the work on this machine, one folder per region
 * under SES_STUB_OUTBOX (defaults to ses-outbox in the host's OBROVIK_DATA_ROOT, else in the temp folder):
 *   SendEmailAsync          writes the whole message as a .eml file (MIME, with an X-Receiver line
 *                           for every To, Cc and Bcc address) through System.Net.Mail's pickup folder
 *   GetSendQuotaAsync       counts the messages written in the last 24 hours
 *   GetIdentityVerificationAttributesAsync
 *                           reports Success for each identity (address or domain) listed, one a
 *                           line, in the region's verified-identities file; others are left out
 * Blank credentials are refused with AmazonSimpleEmailServiceException.
 */
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using Amazon.Runtime;
using Amazon.SimpleEmail.Model;

namespace Amazon.SimpleEmail
{
    public class AmazonSimpleEmailServiceException(string message) : AmazonServiceException(message);

    public class AmazonSimpleEmailServiceClient : IDisposable
    {
        private readonly string _folder;

        public AmazonSimpleEmailServiceClient(AWSCredentials credentials, RegionEndpoint region)
        {
            var keys = credentials.GetCredentials();
            // Blank keys are refused already when the client is constructed; the SDK's client
            // instead fails only when a request reaches the service.
            if (string.IsNullOrWhiteSpace(keys.AccessKey) || string.IsNullOrWhiteSpace(keys.SecretKey))
                throw new AmazonSimpleEmailServiceException("The security token included in the request is invalid.");
            string root = Environment.GetEnvironmentVariable("SES_STUB_OUTBOX")
                ?? Path.Combine(Environment.GetEnvironmentVariable("OBROVIK_DATA_ROOT") ?? Path.GetTempPath(), "ses-outbox");
            _folder = Directory.CreateDirectory(Path.Combine(root, region.SystemName)).FullName;
        }

        public Task<SendEmailResponse> SendEmailAsync(SendEmailRequest request, CancellationToken cancellationToken = default)
        {
            var destination = request.Destination ?? new Destination();
            if (string.IsNullOrWhiteSpace(request.Source))
                throw new AmazonSimpleEmailServiceException("Missing required header 'From'.");
            if (destination.ToAddresses.Count + destination.CcAddresses.Count + destination.BccAddresses.Count == 0)
                throw new AmazonSimpleEmailServiceException("Missing final '@domain'");

            using var message = new MailMessage { From = new MailAddress(request.Source), Subject = request.Message?.Subject?.Data, SubjectEncoding = Encoding.UTF8 };
            destination.ToAddresses.ForEach(message.To.Add);
            destination.CcAddresses.ForEach(message.CC.Add);
            destination.BccAddresses.ForEach(message.Bcc.Add);
            AddView(message, request.Message?.Body?.Text, MediaTypeNames.Text.Plain);
            AddView(message, request.Message?.Body?.Html, MediaTypeNames.Text.Html);
            if (!string.IsNullOrWhiteSpace(request.ConfigurationSetName))
                message.Headers.Add("X-SES-CONFIGURATION-SET", request.ConfigurationSetName);

            using var smtp = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = _folder };
            smtp.Send(message);
            // The response is empty, with no MessageId, whereas Amazon SES returns the id of the
            // accepted message.
            return Task.FromResult(new SendEmailResponse());
        }

        private static void AddView(MailMessage message, Content? content, string mediaType)
        {
            if (content?.Data == null) return;
            var encoding = Encoding.GetEncoding(content.Charset ?? "UTF-8");
            var view = AlternateView.CreateAlternateViewFromString(content.Data, encoding, mediaType);
            view.TransferEncoding = TransferEncoding.EightBit;
            message.AlternateViews.Add(view);
        }

        public Task<GetSendQuotaResponse> GetSendQuotaAsync(CancellationToken cancellationToken = default)
        {
            var since = DateTime.UtcNow.AddHours(-24);
            return Task.FromResult(new GetSendQuotaResponse
            {
                SentLast24Hours = Directory.GetFiles(_folder, "*.eml").Count(f => File.GetLastWriteTimeUtc(f) >= since)
            });
        }

        public Task<GetIdentityVerificationAttributesResponse> GetIdentityVerificationAttributesAsync(GetIdentityVerificationAttributesRequest request, CancellationToken cancellationToken = default)
        {
            string file = Path.Combine(_folder, "verified-identities");
            var verified = File.Exists(file)
                ? File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase)
                : [];
            return Task.FromResult(new GetIdentityVerificationAttributesResponse
            {
                VerificationAttributes = request.Identities.Where(verified.Contains).Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(i => i, _ => new IdentityVerificationAttributes { VerificationStatus = VerificationStatus.Success })
            });
        }

        /// <summary>
        /// Disposing does nothing here, unlike the SDK's client, which releases its HTTP resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class VerificationStatus(string value) : ConstantClass(value)
    {
        /// <summary>
        /// Success is the only status defined here; the SDK also defines Pending, Failed,
        /// NotStarted and TemporaryFailure.
        /// </summary>
        public static readonly VerificationStatus Success = new("Success");
    }
}

namespace Amazon.SimpleEmail.Model
{
    public class SendEmailRequest
    {
        public string? Source { get; set; }
        public Destination? Destination { get; set; }
        public Message? Message { get; set; }
        public string? ConfigurationSetName { get; set; }
    }

    public class Destination
    {
        public List<string> ToAddresses { get; set; } = [];
        public List<string> CcAddresses { get; set; } = [];
        public List<string> BccAddresses { get; set; } = [];
    }

    public class Message
    {
        public Content? Subject { get; set; }
        public Body? Body { get; set; }
    }

    public class Body
    {
        public Content? Html { get; set; }
        public Content? Text { get; set; }
    }

    public class Content
    {
        public Content()
        {
        }

        public Content(string data) => Data = data;

        public string? Charset { get; set; }
        public string? Data { get; set; }
    }

    public class SendEmailResponse
    {
    }

    public class GetSendQuotaResponse
    {
        public double SentLast24Hours { get; set; }
    }

    public class GetIdentityVerificationAttributesRequest
    {
        public List<string> Identities { get; set; } = [];
    }

    public class GetIdentityVerificationAttributesResponse
    {
        public Dictionary<string, IdentityVerificationAttributes> VerificationAttributes { get; set; } = [];
    }

    public class IdentityVerificationAttributes
    {
        public VerificationStatus? VerificationStatus { get; set; }
    }
}
