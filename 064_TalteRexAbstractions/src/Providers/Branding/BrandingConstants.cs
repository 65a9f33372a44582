/*
 * Brand setting keys are compile-time constants, unlike the instance-field catalogs, so they can
 * be used in switch labels and attributes.
 */
namespace TalteRex.Abstractions.Providers.Branding;

public class BrandingConstants
{
    public const string Name = "OBROVIK_BRANDING_NAME";
    public const string Logo = "OBROVIK_BRANDING_LOGO";
    public const string Description = "OBROVIK_BRANDING_DESCRIPTION";
    public const string Background = "OBROVIK_BRANDING_BACKGROUND";
}
