/*
 * Ids for the leave categories that stay the same across runs, so code can refer to a category
 * directly. The ids are static readonly rather than const because a Guid cannot be a constant, and
 * they are parsed once, when the class is first used.
 */
namespace TalteRex.App.Portal.Constants;

/// <summary>
/// Fixed GUIDs for the four leave categories.
/// </summary>
public static class PortalLeaveCategoryIds
{
    public static readonly Guid Annual  = Guid.Parse("1a2b3c4d-5e6f-4a71-8b01-2c3d4e5f6a71");
    public static readonly Guid Sick    = Guid.Parse("2b3c4d5e-6f7a-4b82-9c12-3d4e5f6a7b82");
    public static readonly Guid Casual  = Guid.Parse("3c4d5e6f-7a8b-4c93-0d23-4e5f6a7b8c93");
    public static readonly Guid Unpaid  = Guid.Parse("4d5e6f7a-8b9c-4d04-1e34-5f6a7b8c9d04");
}
