/*
 * Adds an API() step to the SuccessCodes chain that returns a new holder of a single API-typed
 * code, SERVER_RUNNING.
 */
namespace TalteRex.Abstractions.Core;

public static class APISuccessCodeExtension
{
    public static APISuccessCodes API(this SuccessCodes sc)
    {
        return new APISuccessCodes();
    }
}


public class APISuccessCodes
{
    public readonly SuccessCode SERVER_RUNNING = new() { Code = "SERVER_RUNNING", Message = "SERVER_RUNNING", Type = "API" };
}
