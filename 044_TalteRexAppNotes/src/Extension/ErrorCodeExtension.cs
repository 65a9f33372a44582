/*
 * Adds a NotesApp() accessor to ErrorCodes; each call builds a new NotesAppErrorCodes, which as
 * declared has no members.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Notes.Extension
{
    public class NotesAppErrorCodes
    {
    }

    public static class NotesAppErrorCodeExtension
    {
        public static NotesAppErrorCodes NotesApp(this ErrorCodes ec) => new NotesAppErrorCodes();
    }
}
