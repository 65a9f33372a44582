/*
 * Declares the untyped provider contract, whose methods take object and return APIResult. It also
 * defines the EmailRequest message and two models that each wrap one.
 */
using System.Threading.Tasks;
using System.Collections.Generic;
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Email
{
    public interface IEmailProvider
    {
        Task<APIResult> SendEmailAsync(object obj);
        APIResult AreParametersValid(object obj);
        Task<APIResult> GetEmailTemplates(object obj);
    }

    public class AreParametersValidModel
    {
        public EmailRequest? EmailRequest { get; set; }
    }

    /// <summary>
    /// Every member is nullable, so any part may be absent; the error codes cover missing
    /// receivers, subject and body.
    /// </summary>
    public class EmailRequest
    {
        public string? SenderEmail { get; set; }
        public string? FromName { get; set; }
        public List<string>? Receivers { get; set; }
        public List<string>? Cc { get; set; }
        public List<string>? Bcc { get; set; }
        public string? Subject { get; set; }
        public string? Body { get; set; }
    }
    public class SendEmailAsyncModel
    {
        public EmailRequest? EmailRequest { get; set; }
    }
}
