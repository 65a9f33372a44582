/*
 * Attaches the module's code sets to the shared ErrorCodes and SuccessCodes collections; each call
 * returns a newly built set, whatever the receiver holds.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.GameStudio
{
    public static class GameStudioCodeExtensions
    {
        public static GameStudioErrorCodes GameStudio(this ErrorCodes codes)
        {
            return new GameStudioErrorCodes();
        }
        public static GameStudioSuccessCodes GameStudio(this SuccessCodes codes)
        {
            return new GameStudioSuccessCodes();
        }
    }
}
