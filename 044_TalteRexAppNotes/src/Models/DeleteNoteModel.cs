/*
 * Request shape for removing a note, identified by a nullable id.
 */
namespace TalteRex.App.Notes.Models
{
    public class DeleteNoteModel
    {
        public Guid? NoteId { get; set; }
    }
}
