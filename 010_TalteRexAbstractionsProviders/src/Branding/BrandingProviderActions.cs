/*
 * Names the two branding actions, reading the brand settings and fetching a logo by id, as mutable
 * instance fields.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Branding;

public class BrandingProviderActions
{
    public string GetBrandSettings = "OBROVIK_PROVIDER_BRANDING_GET_BRAND_SETTINGS";

    public string GetBrandLogoById = "OBROVIK_PROVIDER_BRANDING_GET_BRAND_LOGO_BY_ID";
}
