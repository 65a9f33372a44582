/*
 * Collects the branding error codes, each an ErrorCode created with target-typed new from a
 * prefixed identifier, its short name and "Branding" as the last string. They cover missing
 * settings data, settings not found, a failed brand-name write, and a missing name, description,
 * background id or logo id.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Branding;

public class BrandingErrorCodes
{
    public readonly ErrorCode PLEASE_PROVIDE_SETTINGS_DATA = new(
        "OBROVIK_PROVIDER_BRANDING_PLEASE_PROVIDE_SETTINGS_DATA",
        "PLEASE_PROVIDE_SETTINGS_DATA",
        "Branding"
    );

    public readonly ErrorCode SETTINGS_NOT_FOUND = new(
        "OBROVIK_PROVIDER_BRANDING_SETTINGS_NOT_FOUND",
        "SETTINGS_NOT_FOUND",
        "Branding"
    );

    public readonly ErrorCode ERROR_SETTING_BRAND_NAME = new(
        "OBROVIK_PROVIDER_BRANDING_ERROR_SETTING_BRAND_NAME",
        "ERROR_SETTING_BRAND_NAME",
        "Branding"
    );

    public readonly ErrorCode BRAND_NAME_NOT_FOUND = new(
        "OBROVIK_PROVIDER_BRANDING_BRAND_NAME_NOT_FOUND",
        "BRAND_NAME_NOT_FOUND",
        "Branding"
    );

    public readonly ErrorCode BRAND_DESCRIPTION_NOT_FOUND = new(
        "OBROVIK_PROVIDER_BRANDING_BRAND_DESCRIPTION_NOT_FOUND",
        "BRAND_DESCRIPTION_NOT_FOUND",
        "Branding"
    );

    /// <summary>
    /// The background and logo codes refer to an id, just as GetBrandLogoByIdModel fetches a logo
    /// by Guid.
    /// </summary>
    public readonly ErrorCode BRAND_BACKGROUND_ID_NOT_FOUND = new(
        "OBROVIK_PROVIDER_BRANDING_BRAND_BACKGROUND_ID_NOT_FOUND",
        "BRAND_BACKGROUND_ID_NOT_FOUND",
        "Branding"
    );

    public readonly ErrorCode BRAND_LOGO_ID_NOT_FOUND = new(
        "OBROVIK_PROVIDER_BRANDING_BRAND_LOGO_ID_NOT_FOUND",
        "BRAND_LOGO_ID_NOT_FOUND",
        "Branding"
    );
}
