/*
 * Pairs a user Guid with a project Guid; either stays Guid.Empty when not supplied.
 */
using System.Text.Json.Serialization;

namespace TalteRex.App.Hourglass.Models;

public class AssignUserProjectModel
{
    public Guid User { get; set; }
    public Guid Project { get; set; }
}
