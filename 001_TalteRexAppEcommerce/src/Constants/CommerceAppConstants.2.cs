/*
 * Declares string constants for the commerce app's code and settings key, plus the three review
 * status values.
 */
namespace TalteRex.App.Ecommerce.Constants;

public static class CommerceAppConstants
{
    public const string Code = "OBROVIK_APP_ECOMMERCE";
    public const string SettingsKey = "STORE";
}

public static class ReviewStatus
{
    public const string Pending = "Pending";
    public const string Approved = "Approved";
    public const string Rejected = "Rejected";
}
