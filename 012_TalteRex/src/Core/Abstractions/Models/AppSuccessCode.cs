/*
 * Exposes this module's success-code group through a TasksApp extension on the shared success-code
 * registry.
 */
namespace TalteRex.Core.Abstractions.Models
{
    public class TasksAppSuccessCodes
    {
        public TasksAppSuccessCodes()
        {
        }
    }

    public static class TasksAppSuccessCodeExtension
    {
        public static TasksAppSuccessCodes TasksApp(this TalteRex.Abstractions.Core.SuccessCodes sc)
        {
            // Ignores sc, and every call returns a new instance.
            return new TasksAppSuccessCodes();
        }
    }
}
