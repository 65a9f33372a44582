/*
 * Stores and reads the brand name, description, background image id and logo id in get/set pairs.
 * Setters take a dynamic payload, and getters take nothing.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Branding
{
   public interface IBrandingProviderPlugin
    {
        Task<APIResult> SetBrandName(dynamic obj);
        Task<APIResult> GetBrandName();

        Task<APIResult> SetBrandDescription(dynamic obj);
        Task<APIResult> GetBrandDescription();

        Task<APIResult> SetBrandBackgroundImageId(dynamic obj);
        Task<APIResult> GetBrandBackgroundImageId();

        Task<APIResult> SetBrandLogoId(dynamic obj);
        Task<APIResult> GetBrandLogoId();
        /// <summary>
        /// Unlike the other getters, this one takes the logo's Guid directly.
        /// </summary>
        Task<APIResult> GetBrandLogoById(Guid id);
    }
}
