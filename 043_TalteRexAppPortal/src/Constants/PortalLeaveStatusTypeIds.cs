/*
 * Ids for the waiting, approved and declined leave status types that stay the same across runs.
 * Like the category ids, they are parsed once, when the class is first used.
 */
namespace TalteRex.App.Portal.Constants;

/// <summary>
/// Fixed GUIDs for the three leave status types.
/// </summary>
public static class PortalLeaveStatusTypeIds
{
    public static readonly Guid Waiting  = Guid.Parse("a1e2f3a4-b5c6-4d78-9e01-2a3b4c5d6e71");
    public static readonly Guid Approved = Guid.Parse("b2f3a4b5-c6d7-4e89-0f12-3b4c5d6e7f82");
    public static readonly Guid Declined = Guid.Parse("c3a4b5c6-d7e8-4f90-1a23-4c5d6e7f8a93");
}
