/*
 * Holds the fixed name of the collection that task records are kept in.
 */
namespace TalteRex.App.Tasks.Constants;

public class TasksAppCollections
{
    public const string Tasks = "OBROVIK_APP_TASKS_TASKS";
}
