/*
 * Declares the notes service's operations, each taking an untyped object and returning an
 * APIResult asynchronously, so the argument's shape goes unchecked at compile time.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.App.Notes.Interfaces
{
    public interface INotesApp
    {
        Task<APIResult> GetUserNotes(object obj);
        Task<APIResult> GetAllNotes(object obj);
        Task<APIResult> InsertNote(object obj);
        Task<APIResult> UpdateNote(object obj);
        Task<APIResult> DeleteNote(object obj);
        Task<APIResult> GetNexusShareTargets(object obj);
        Task<APIResult> ShareToNexus(object obj);
    }
}
