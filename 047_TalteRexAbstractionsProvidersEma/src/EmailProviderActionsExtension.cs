/*
 * Exposes EmailProviderActions as ProviderActions.Email(), creating a fresh instance on every
 * call.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Email
{
    public static class EmailProviderActionsExtension
    {
        public static EmailProviderActions Email(this ProviderActions ev) => new();
    }
}
