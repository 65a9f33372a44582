/*
 * Request body for creating a task from a free-form map of fields.
 */
namespace TalteRex.App.Tasks.Models;

public class InsertTaskModel
{
    public Dictionary<string, object>? Data { get; set; }
}
