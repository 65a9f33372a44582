/*
 * Holds four constant strings naming the OAuth2 client, scope, form and session collections,
 * compiled into each referencing caller.
 */
namespace TalteRex.Provider.OAuth2.Constants;

public class OAuth2ProviderCollections
{
    public const string Clients = "OBROVIK_PROVIDER_OAUTH2_CLIENTS";
    public const string Scopes = "OBROVIK_PROVIDER_OAUTH2_SCOPES";
    public const string Forms = "OBROVIK_PROVIDER_OAUTH2_FORMS";
    public const string Sessions = "OBROVIK_PROVIDER_OAUTH2_SESSIONS";
}
