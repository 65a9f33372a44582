/*
 * Holds the keys for the brand name, logo, description and background as compile-time constants,
 * which are copied into each caller when it is built.
 */
namespace TalteRex.Abstractions.Providers.Branding;

public class BrandingConstants
{
    public const string Name = "OBROVIK_BRANDING_NAME";
    public const string Logo = "OBROVIK_BRANDING_LOGO";
    public const string Description = "OBROVIK_BRANDING_DESCRIPTION";
    public const string Background = "OBROVIK_BRANDING_BACKGROUND";
}
