/*
 * Declares email handling in two layers: IEmailProvider accepts untyped objects, while
 * IEmailProviderPlugin works with typed EmailRequest values and string keys.
 */
using TalteRex.Abstractions.Core;
namespace TalteRex.Abstractions.Providers.Email;
#if false // repeat: the build takes IEmailProvider from 047_TalteRexAbstractionsProvidersEma/src/IEmailProvider.cs
public interface IEmailProvider
{
    Task<APIResult> SendEmailAsync(object obj);
    APIResult AreParametersValid(object obj);
    Task<APIResult> GetEmailTemplates(object obj);
}
#endif

public interface IEmailProviderPlugin
{
    Task<APIResult> SendEmailAsync(EmailRequest request);
    Task<APIResult> SendAndSaveEmailAsync(EmailRequest emailMimeMessage);
    /// <summary>
    /// ProcessEmailAsync and ReadEmailAsync address an email by string key rather than by request.
    /// </summary>
    Task<APIResult> ProcessEmailAsync(string key);
    Task<APIResult> ReadEmailAsync(string key);
    APIResult AreParametersValid(EmailRequest request);
}
