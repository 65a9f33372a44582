/*
 * Reads brand settings and fetches a logo from a dynamic argument.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Branding
{
    public interface IBrandingProvider
    {
        Task<APIResult> GetBrandSettings();
        Task<APIResult> GetBrandLogoById(dynamic obj);
    }
}
