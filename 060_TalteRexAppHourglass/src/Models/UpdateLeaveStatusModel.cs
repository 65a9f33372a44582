/*
 * Names a leave request by Guid and its new status by name, which may be null.
 */
using TalteRex.Abstractions.Core;
using System.Text.Json.Serialization;

namespace TalteRex.App.Hourglass.Models;

public class UpdateLeaveStatusModel
{
    public Guid LeaveId { get; set; }
    public string? StatusName { get; set; }
}
