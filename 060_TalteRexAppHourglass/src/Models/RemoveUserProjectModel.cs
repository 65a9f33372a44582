/*
 * Carries one Guid Id, which stays Guid.Empty when not supplied.
 */
namespace TalteRex.App.Hourglass.Models;

public class RemoveUserProjectModel
{
    public Guid Id { get; set; }
}
