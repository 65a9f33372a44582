/*
 * Names of the storage collections that hold check-ins, check-outs, leaves, the leave lookup
 * lists, leave statuses and holidays. Because these are const, their values are compiled into the
 * code that uses them, so any code that depends on them must be rebuilt after a value changes.
 */
namespace TalteRex.App.Portal.Constants;

public class PortalAppCollections
{
    public const string CheckIn    = "OBROVIK_APP_PORTAL_CHECKIN";
    public const string CheckOut   = "OBROVIK_APP_PORTAL_CHECKOUT";
    public const string Leaves     = "OBROVIK_APP_PORTAL_LEAVES";
    public const string LeaveTypes       = "OBROVIK_APP_PORTAL_LEAVE_TYPES";
    public const string LeaveCategories  = "OBROVIK_APP_PORTAL_LEAVE_CATEGORIES";
    public const string LeaveStatusTypes = "OBROVIK_APP_PORTAL_LEAVE_STATUS_TYPES";
    public const string LeaveStatuses    = "OBROVIK_APP_PORTAL_LEAVE_STATUSES";
    public const string Holidays   = "OBROVIK_APP_PORTAL_HOLIDAYS";
}
