/*
 * Exposes this module's error-code group through a TasksApp extension on the shared error-code
 * registry.
 */
namespace TalteRex.Core.Abstractions.Models
{
    public class TasksAppErrorCodes
    {
        public TasksAppErrorCodes()
        {
        }
    }

    public static class TasksAppErrorCodeExtension
    {
        public static TasksAppErrorCodes TasksApp(this TalteRex.Abstractions.Core.ErrorCodes ec)
        {
            // Ignores ec, and every call returns a new instance.
            return new TasksAppErrorCodes();
        }
    }
}
