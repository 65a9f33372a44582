/*
 * Lists provider categories, for example Database or L2_Cache.
 * IComponentContext.IsProviderAvailable takes one of these to report whether that provider is
 * present.
 */
namespace TalteRex.Abstractions.Core
{
    public enum TalteRexProviderType
    {
        Archive,
        Authentication,
        Authorization,
        Background_Jobs,
        Branding,
        Database,
        Email,
        Encryption,
        Hash,
        Internationalization,
        Key_Store,
        Logger,
        Media,
        OAuth2,
        Object_Storage,
        L1_Cache,
        L2_Cache,
        LLM
    }

}
