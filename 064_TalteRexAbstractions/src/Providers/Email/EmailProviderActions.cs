namespace TalteRex.Abstractions.Providers.Email;

using TalteRex.Abstractions.Core;

public class EmailProviderActions
{
    public string SendEmailAsync = "OBROVIK_PROVIDER_EMAIL_SEND_EMAIL_ASYNC";
    public string AreParametersValid = "OBROVIK_PROVIDER_EMAIL_ARE_PARAMETERS_VALID";
    public string GetEmailTemplates = "OBROVIK_PROVIDER_EMAIL_GET_EMAIL_TEMPLATES";
}

#if false // repeat: the build takes AreParametersValidModel from 047_TalteRexAbstractionsProvidersEma/src/IEmailProvider.cs
public class AreParametersValidModel
{
    public EmailRequest? EmailRequest { get; set; }
}
#endif

#if false // repeat: the build takes SendEmailAsyncModel from 047_TalteRexAbstractionsProvidersEma/src/IEmailProvider.cs
public class SendEmailAsyncModel
{
    public EmailRequest? EmailRequest { get; set; }
}
#endif

public static class EmailProviderActionsExtension
{
    public static EmailProviderActions Email(this ProviderActions ev) => new();
}
