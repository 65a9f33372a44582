/*
 * Exposes one constant string naming the email template collection.
 */
namespace TalteRex.Provider.Email.Constants;

public class EmailProviderCollections
{
    public const string EmailTemplates = "OBROVIK_PROVIDER_EMAIL_TEMPLATES";
}
