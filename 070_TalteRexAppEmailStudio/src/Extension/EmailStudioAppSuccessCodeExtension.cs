/*
 * Hooks an empty EmailStudioApp group onto SuccessCodes. The app returns core and platform success
 * codes instead.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.EmailStudio.Extension
{
    public class EmailStudioAppSuccessCodes
    {
    }

    public static class EmailStudioAppSuccessCodeExtension
    {
        public static EmailStudioAppSuccessCodes EmailStudioApp(this SuccessCodes sc)
        {
            return new EmailStudioAppSuccessCodes();
        }
    }
}
