/*
 * Request shape for adding a note, carrying its fields as a string-keyed dictionary of untyped
 * values.
 */
namespace TalteRex.App.Notes.Models
{
    public class InsertNoteModel
    {
        public Dictionary<string, object>? Data { get; set; }
    }
}
