/*
 * Request body that sets a leave request's status, naming the status by text rather than by id.
 */
namespace TalteRex.App.Portal.Models;

public class UpdateLeaveStatusModel
{
    public Guid   LeaveId   { get; set; }
    public string StatusName { get; set; } = null!;

}
