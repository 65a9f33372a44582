/*
 * Request body carrying an attendance record id and whether it is approved.
 */
namespace TalteRex.App.Portal.Models;

public class AttendanceApprovalModel
{
    public Guid Id { get; set; }
    public bool IsApproved { get; set; }
}
