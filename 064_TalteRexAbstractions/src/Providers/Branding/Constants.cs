/*
 * Defines the branding module's error codes, action names and success codes. Each catalog is built
 * fresh by an extension method named Branding on the Core ErrorCodes, ProviderActions or
 * SuccessCodes type. Codes keep the bare field name as Code but prefix Message with
 * OBROVIK_PROVIDER_BRANDING_, the same prefix the action names carry. The success catalog pairs a
 * LOADED and an UPDATED code for the brand name, description, background id and logo id.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Branding;

#region Error codes

public class BrandingErrorCodes
{
    /// <summary>
    /// For example, Code is "PLEASE_PROVIDE_SETTINGS_DATA" while Message is
    /// "OBROVIK_PROVIDER_BRANDING_PLEASE_PROVIDE_SETTINGS_DATA". Because nameof is evaluated at compile
    /// time, the prefixed message always stays in step with the field name.
    /// </summary>
    public readonly ErrorCode PLEASE_PROVIDE_SETTINGS_DATA = new()
    {
        Code = nameof(PLEASE_PROVIDE_SETTINGS_DATA),
        Message = "OBROVIK_PROVIDER_BRANDING_" + nameof(PLEASE_PROVIDE_SETTINGS_DATA),
        Type = "Branding"
    };


    public readonly ErrorCode SETTINGS_NOT_FOUND = new()
    {
        Code = nameof(SETTINGS_NOT_FOUND),
        Message = "OBROVIK_PROVIDER_BRANDING_" + nameof(SETTINGS_NOT_FOUND),
        Type = "Branding"
    };

    public readonly ErrorCode ERROR_SETTING_BRAND_NAME = new()
    {
        Code = nameof(ERROR_SETTING_BRAND_NAME),
        Message = "OBROVIK_PROVIDER_BRANDING_" + nameof(ERROR_SETTING_BRAND_NAME),
        Type = "Branding"
    };

    /// <summary>
    /// The NOT_FOUND errors cover the same four brand fields (name, description, background id and
    /// logo id) that the success catalog reports as loaded or updated.
    /// </summary>
    public readonly ErrorCode BRAND_NAME_NOT_FOUND = new()
    {
        Code = nameof(BRAND_NAME_NOT_FOUND),
        Message = "OBROVIK_PROVIDER_BRANDING_" + nameof(BRAND_NAME_NOT_FOUND),
        Type = "Branding"
    };

    public readonly ErrorCode BRAND_DESCRIPTION_NOT_FOUND = new()
    {
        Code = nameof(BRAND_DESCRIPTION_NOT_FOUND),
        Message = "OBROVIK_PROVIDER_BRANDING_" + nameof(BRAND_DESCRIPTION_NOT_FOUND),
        Type = "Branding"
    };

    public readonly ErrorCode BRAND_BACKGROUND_ID_NOT_FOUND = new()
    {
        Code = nameof(BRAND_BACKGROUND_ID_NOT_FOUND),
        Message = "OBROVIK_PROVIDER_BRANDING_" + nameof(BRAND_BACKGROUND_ID_NOT_FOUND),
        Type = "Branding"
    };

    public readonly ErrorCode BRAND_LOGO_ID_NOT_FOUND = new()
    {
        Code = nameof(BRAND_LOGO_ID_NOT_FOUND),
        Message = "OBROVIK_PROVIDER_BRANDING_" + nameof(BRAND_LOGO_ID_NOT_FOUND),
        Type = "Branding"
    };
}

public static class BrandingErrorCodeExtension
{
    /// <summary>
    /// Named Branding rather than Crypto, so both catalogs can be reached from the same ErrorCodes
    /// value when both namespaces are imported. Each call returns a new instance.
    /// </summary>
    public static BrandingErrorCodes Branding(this ErrorCodes ec)
    {
        return new BrandingErrorCodes();
    }
}

#endregion

#region Provider Actions

public class BrandingProviderActions
{
    /// <summary>
    /// Action names are non-readonly instance fields. Changing one on a BrandingProviderActions
    /// affects only that instance, since Branding() builds a new one per call.
    /// </summary>
    public string GetBrandSettings = "OBROVIK_PROVIDER_BRANDING_GET_BRAND_SETTINGS";
    public string GetBrandLogoById = "OBROVIK_PROVIDER_BRANDING_GET_BRAND_LOGO_BY_ID";
}

public static class BrandingProviderActionsExtension
{
    public static BrandingProviderActions Branding(this ProviderActions ev)
    {
        return new BrandingProviderActions();
    }
}

#endregion

#region Success codes

public class BrandingSuccessCodes
{
    /// <summary>
    /// BRAND_SETTINGS_LOADED and SETTINGS_LOADED are separate codes with distinct Code and Message
    /// values, so a consumer matching one of them does not match the other.
    /// </summary>
    public readonly SuccessCode BRAND_SETTINGS_LOADED = new()
    {
        Code = nameof(BRAND_SETTINGS_LOADED),
        Message = "OBROVIK_PROVIDER_BRANDING_" + nameof(BRAND_SETTINGS_LOADED),
        Type = "Branding"
    };

    public readonly SuccessCode SETTINGS_LOADED = new()
    {
        Code = nameof(SETTINGS_LOADED),
        Message = "OBROVIK_PROVIDER_BRANDING_" + nameof(SETTINGS_LOADED),
        Type = "Branding"
    };

    public readonly SuccessCode SETTINGS_UPDATED = new()
    {
        Code = nameof(SETTINGS_UPDATED),
        Message = "OBROVIK_PROVIDER_BRANDING_" + nameof(SETTINGS_UPDATED),
        Type = "Branding"
    };

    public readonly SuccessCode BRAND_NAME_UPDATED = new()
    {
        Code = nameof(BRAND_NAME_UPDATED),
        Message = "OBROVIK_PROVIDER_BRANDING_" + nameof(BRAND_NAME_UPDATED),
        Type = "Branding"
    };

    public readonly SuccessCode BRAND_DESCRIPTION_UPDATED = new()
    {
        Code = nameof(BRAND_DESCRIPTION_UPDATED),
        Message = "OBROVIK_PROVIDER_BRANDING_" + nameof(BRAND_DESCRIPTION_UPDATED),
        Type = "Branding"
    };

    public readonly SuccessCode BRAND_BACKGROUND_ID_UPDATED = new()
    {
        Code = nameof(BRAND_BACKGROUND_ID_UPDATED),
        Message = "OBROVIK_PROVIDER_BRANDING_" + nameof(BRAND_BACKGROUND_ID_UPDATED),
        Type = "Branding"
    };

    public readonly SuccessCode BRAND_LOGO_ID_UPDATED = new()
    {
        Code = nameof(BRAND_LOGO_ID_UPDATED),
        Message = "OBROVIK_PROVIDER_BRANDING_" + nameof(BRAND_LOGO_ID_UPDATED),
        Type = "Branding"
    };

    /// <summary>
    /// LOGO_LOADED has no UPDATED counterpart in this catalog.
    /// </summary>
    public readonly SuccessCode LOGO_LOADED = new()
    {
        Code = nameof(LOGO_LOADED),
        Message = "OBROVIK_PROVIDER_BRANDING_" + nameof(LOGO_LOADED),
        Type = "Branding"
    };

    public readonly SuccessCode BRAND_NAME_LOADED = new()
    {
        Code = nameof(BRAND_NAME_LOADED),
        Message = "OBROVIK_PROVIDER_BRANDING_" + nameof(BRAND_NAME_LOADED),
        Type = "Branding"
    };

    public readonly SuccessCode BRAND_DESCRIPTION_LOADED = new()
    {
        Code = nameof(BRAND_DESCRIPTION_LOADED),
        Message = "OBROVIK_PROVIDER_BRANDING_" + nameof(BRAND_DESCRIPTION_LOADED),
        Type = "Branding"
    };

    public readonly SuccessCode BRAND_BACKGROUND_ID_LOADED = new()
    {
        Code = nameof(BRAND_BACKGROUND_ID_LOADED),
        Message = "OBROVIK_PROVIDER_BRANDING_" + nameof(BRAND_BACKGROUND_ID_LOADED),
        Type = "Branding"
    };

    public readonly SuccessCode BRAND_LOGO_ID_LOADED = new()
    {
        Code = nameof(BRAND_LOGO_ID_LOADED),
        Message = "OBROVIK_PROVIDER_BRANDING_" + nameof(BRAND_LOGO_ID_LOADED),
        Type = "Branding"
    };
}

public static class BrandingSuccessCodeExtension
{
    public static BrandingSuccessCodes Branding(this SuccessCodes sc)
    {
        return new BrandingSuccessCodes();
    }
}

#endregion
