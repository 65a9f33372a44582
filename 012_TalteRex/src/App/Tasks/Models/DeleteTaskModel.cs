/*
 * Request body that names the task record to delete by its id.
 */
namespace TalteRex.App.Tasks.Models;

public class DeleteTaskModel
{
    public Guid? TaskId { get; set; }
}
