/*
 * Hooks an EmailStudioApp group onto ErrorCodes. The group defines no codes, so failures use
 * generic codes.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.EmailStudio.Extension
{
    public class EmailStudioAppErrorCodes
    {
    }

    public static class EmailStudioAppErrorCodeExtension
    {
        public static EmailStudioAppErrorCodes EmailStudioApp(this ErrorCodes ec)
        {
            return new EmailStudioAppErrorCodes();
        }
    }
}
