/*
 * Request body that pairs a task id with a free-form map of fields to change.
 */
namespace TalteRex.App.Tasks.Models;

public class UpdateTaskModel
{
    public Guid? TaskId { get; set; }
    public Dictionary<string, object>? Data { get; set; }
}
