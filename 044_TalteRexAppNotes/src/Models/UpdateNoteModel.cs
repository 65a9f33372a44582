/*
 * Request shape for changing a note: a nullable target id plus a dictionary of new field values.
 */
namespace TalteRex.App.Notes.Models
{
    public class UpdateNoteModel
    {
        public Guid? NoteId { get; set; }
        public Dictionary<string, object>? Data { get; set; }
    }
}
