/*
 * Lists the action names for the three IEmailProvider methods. Each name is the method name in
 * upper snake case after OBROVIK_PROVIDER_EMAIL_.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Email
{
    public class EmailProviderActions
    {
        public string SendEmailAsync = "OBROVIK_PROVIDER_EMAIL_SEND_EMAIL_ASYNC";
        public string AreParametersValid = "OBROVIK_PROVIDER_EMAIL_ARE_PARAMETERS_VALID";
        public string GetEmailTemplates = "OBROVIK_PROVIDER_EMAIL_GET_EMAIL_TEMPLATES";
    }
}
