/*
 * Stand-in for the hosted email service (HES) routes of the instance API that the Dorravel e-mail
 * plugin calls at OBROVIK_API_BASE_URL. Each accepted message is written whole, as a .eml file
 * (MIME, with an X-Receiver line for every To, Cc and Bcc address), into HES_STUB_ROOT (defaults
 * to a temp folder); usage is counted from those files.
 *   POST /api/v1/hes/send    { To, Cc?, Bcc?, From?, FromName?, Subject, Html, Text } -> Data.MessageId;
 *                            at most 5 recipients, subject 998 and Text + Html 256000 characters,
 *                            one send per HES_STUB_MIN_INTERVAL_MS (429 HES_RATE_LIMITED with
 *                            Meta.RetryAfterMs), HES_STUB_DAILY_LIMIT a day
 *   GET  /api/v1/hes/usage   the free tier's settings and today's counters
 * The sender defaults to HES_STUB_DEFAULT_SENDER.
 */
using System.Net.Mail;
using System.Net.Mime;
using System.Text;

public static class HostedEmail
{
    public static void MapHostedEmail(this WebApplication app)
    {
        var root = Directory.CreateDirectory(Environment.GetEnvironmentVariable("HES_STUB_ROOT") ?? Path.Combine(Path.GetTempPath(), "hes-stub")).FullName;
        int Setting(string name, int fallback) => int.TryParse(Environment.GetEnvironmentVariable(name), out var value) ? value : fallback;
        var defaultSender = Environment.GetEnvironmentVariable("HES_STUB_DEFAULT_SENDER") ?? "no-reply@localhost";
        int minIntervalMs = Setting("HES_STUB_MIN_INTERVAL_MS", 1000), dailyLimit = Setting("HES_STUB_DAILY_LIMIT", 200);
        const int maxRecipients = 5, maxSubjectLength = 998, maxBodyLength = 256000;
        var sendLock = new object();

        IResult Fail(string code, string information, int status, int? retryAfterMs = null) => Results.Json(new
        {
            Success = false, ErrorCode = code, AdditionalErrorInformation = information,
            Meta = retryAfterMs == null ? null : new { RetryAfterMs = retryAfterMs }
        }, statusCode: status);

        UsageCounters Usage()
        {
            var sent = new DirectoryInfo(root).GetFiles("*.eml").Select(f => f.LastWriteTimeUtc).ToList();
            var now = DateTime.UtcNow;
            int sentToday = sent.Count(t => t.Date == now.Date);
            int msSinceLastSend = sent.Count == 0 ? int.MaxValue : (int)Math.Min(int.MaxValue, (now - sent.Max()).TotalMilliseconds);
            return new UsageCounters(now.ToString("yyyy-MM-dd"), sentToday, dailyLimit, Math.Max(0, dailyLimit - sentToday), false,
                minIntervalMs, msSinceLastSend, Math.Max(0, minIntervalMs - msSinceLastSend), false, null, 0, 0, sent.Count);
        }

        app.MapPost("/api/v1/hes/send", (HesMessage message) =>
        {
            var to = message.To ?? [];
            if (to.Count == 0) return Fail("HES_NO_RECIPIENTS", "At least one To address is required.", 400);
            if (to.Count + (message.Cc?.Count ?? 0) + (message.Bcc?.Count ?? 0) > maxRecipients)
                return Fail("HES_TOO_MANY_RECIPIENTS", $"At most {maxRecipients} recipients across To, Cc and Bcc.", 400);
            if ((message.Subject?.Length ?? 0) > maxSubjectLength || (message.Html?.Length ?? 0) + (message.Text?.Length ?? 0) > maxBodyLength)
                return Fail("HES_MESSAGE_TOO_LARGE", "The subject or body is too long.", 413);

            lock (sendLock)
            {
                var usage = Usage();
                if (usage.SentToday >= dailyLimit) return Fail("HES_DAILY_LIMIT_REACHED", $"{dailyLimit} messages a day.", 429);
                if (usage.RetryAfterMs > 0) return Fail("HES_RATE_LIMITED", $"One message per {minIntervalMs} ms.", 429, usage.RetryAfterMs);

                var messageId = Guid.NewGuid().ToString("N");
                using var mail = new MailMessage { Subject = message.Subject, SubjectEncoding = Encoding.UTF8 };
                mail.Headers.Add("Message-ID", $"<{messageId}@hes>");
                foreach (var (body, mediaType) in new[] { (message.Text, MediaTypeNames.Text.Plain), (message.Html, MediaTypeNames.Text.Html) })
                {
                    if (body == null) continue;
                    var view = AlternateView.CreateAlternateViewFromString(body, Encoding.UTF8, mediaType);
                    view.TransferEncoding = TransferEncoding.EightBit;
                    mail.AlternateViews.Add(view);
                }
                var pickup = Directory.CreateDirectory(Path.Combine(root, ".pickup-" + messageId)).FullName;
                try
                {
                    mail.From = new MailAddress(message.From ?? defaultSender, message.FromName);
                    to.ForEach(mail.To.Add);
                    message.Cc?.ForEach(mail.CC.Add);
                    message.Bcc?.ForEach(mail.Bcc.Add);
                    using (var smtp = new SmtpClient { DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory, PickupDirectoryLocation = pickup })
                        smtp.Send(mail);
                    File.Move(Directory.GetFiles(pickup).Single(), Path.Combine(root, messageId + ".eml"));
                }
                catch (FormatException ex)
                {
                    return Fail("HES_INVALID_ADDRESS", ex.Message, 400);
                }
                finally
                {
                    Directory.Delete(pickup, true);
                }
                return Results.Json(new { Success = true, Data = new { MessageId = messageId } });
            }
        });

        app.MapGet("/api/v1/hes/usage", () => Results.Json(new
        {
            Success = true,
            Data = new
            {
                Enabled = true, Tier = "free", PlanId = (string?)null, DefaultSender = defaultSender,
                CustomDomainAllowed = false, MaxRecipientsPerMessage = maxRecipients, Usage = Usage()
            }
        }));
    }
}

record HesMessage(List<string>? To, List<string>? Cc, List<string>? Bcc, string? From, string? FromName, string? Subject, string? Html, string? Text);
record UsageCounters(string DayKey, int SentToday, int DailyLimit, int Remaining, bool Unlimited, int MinIntervalMs, int MsSinceLastSend,
    int RetryAfterMs, bool Suspended, string? SuspendedReason, int BouncesToday, int ComplaintsToday, int SentTotal);
