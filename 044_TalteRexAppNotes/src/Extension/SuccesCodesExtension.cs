/*
 * Adds a NotesApp() accessor to SuccessCodes; each call builds a new NotesAppSuccessCodes, which
 * as declared has no members.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Notes.Extension
{
    public class NotesAppSuccessCodes
    {
    }

    public static class NotesAppSuccessCodeExtension
    {
        public static NotesAppSuccessCodes NotesApp(this SuccessCodes sc) => new NotesAppSuccessCodes();
    }
}
