/*
 * Collects the branding success codes, each built from a prefixed identifier, its short name and
 * "Branding" as the last string. Most come in loaded and updated pairs, covering the whole
 * settings, the name, the description, the background id and the logo id, plus one code for a
 * loaded logo. BRAND_SETTINGS_LOADED and SETTINGS_LOADED are separate codes with separate
 * identifiers, so a caller matching on one will not match the other.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Branding;

public class BrandingSuccessCodes
{
    public readonly SuccessCode BRAND_SETTINGS_LOADED = new(
        "OBROVIK_PROVIDER_BRANDING_BRAND_SETTINGS_LOADED",
        "BRAND_SETTINGS_LOADED",
        "Branding"
    );

    public readonly SuccessCode SETTINGS_LOADED = new(
        "OBROVIK_PROVIDER_BRANDING_SETTINGS_LOADED",
        "SETTINGS_LOADED",
        "Branding"
    );

    /// <summary>
    /// Like SETTINGS_LOADED, this code has no BRAND_ prefix.
    /// </summary>
    public readonly SuccessCode SETTINGS_UPDATED = new(
        "OBROVIK_PROVIDER_BRANDING_SETTINGS_UPDATED",
        "SETTINGS_UPDATED",
        "Branding"
    );

    public readonly SuccessCode BRAND_NAME_UPDATED = new(
        "OBROVIK_PROVIDER_BRANDING_BRAND_NAME_UPDATED",
        "BRAND_NAME_UPDATED",
        "Branding"
    );

    public readonly SuccessCode BRAND_DESCRIPTION_UPDATED = new(
        "OBROVIK_PROVIDER_BRANDING_BRAND_DESCRIPTION_UPDATED",
        "BRAND_DESCRIPTION_UPDATED",
        "Branding"
    );

    public readonly SuccessCode BRAND_BACKGROUND_ID_UPDATED = new(
        "OBROVIK_PROVIDER_BRANDING_BRAND_BACKGROUND_ID_UPDATED",
        "BRAND_BACKGROUND_ID_UPDATED",
        "Branding"
    );

    public readonly SuccessCode BRAND_LOGO_ID_UPDATED = new(
        "OBROVIK_PROVIDER_BRANDING_BRAND_LOGO_ID_UPDATED",
        "BRAND_LOGO_ID_UPDATED",
        "Branding"
    );

    /// <summary>
    /// LOGO_LOADED has no updated counterpart and stands apart from BRAND_LOGO_ID_LOADED, which
    /// refers to the id.
    /// </summary>
    public readonly SuccessCode LOGO_LOADED = new(
        "OBROVIK_PROVIDER_BRANDING_LOGO_LOADED",
        "LOGO_LOADED",
        "Branding"
    );

    public readonly SuccessCode BRAND_NAME_LOADED = new(
        "OBROVIK_PROVIDER_BRANDING_BRAND_NAME_LOADED",
        "BRAND_NAME_LOADED",
        "Branding"
    );

    public readonly SuccessCode BRAND_DESCRIPTION_LOADED = new(
        "OBROVIK_PROVIDER_BRANDING_BRAND_DESCRIPTION_LOADED",
        "BRAND_DESCRIPTION_LOADED",
        "Branding"
    );

    public readonly SuccessCode BRAND_BACKGROUND_ID_LOADED = new(
        "OBROVIK_PROVIDER_BRANDING_BRAND_BACKGROUND_ID_LOADED",
        "BRAND_BACKGROUND_ID_LOADED",
        "Branding"
    );

    public readonly SuccessCode BRAND_LOGO_ID_LOADED = new(
        "OBROVIK_PROVIDER_BRANDING_BRAND_LOGO_ID_LOADED",
        "BRAND_LOGO_ID_LOADED",
        "Branding"
    );
}
