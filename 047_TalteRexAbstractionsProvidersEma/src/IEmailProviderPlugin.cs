/*
 * Declares the typed plugin contract: send, send-and-save and validate take an EmailRequest, while
 * process and read take a string key.
 */
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Email
{
    public interface IEmailProviderPlugin
    {
        Task<APIResult> SendEmailAsync(EmailRequest request);
        Task<APIResult> SendAndSaveEmailAsync(EmailRequest emailMimeMessage);
        Task<APIResult> ProcessEmailAsync(string key);
        Task<APIResult> ReadEmailAsync(string key);
        APIResult AreParametersValid(EmailRequest request);
    }
}
