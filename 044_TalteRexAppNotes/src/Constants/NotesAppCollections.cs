/*
 * Holds the notes storage collection name as a const, whose value is copied into each caller at
 * compile time.
 */
namespace TalteRex.App.Notes.Constants
{
    public class NotesAppCollections
    {
        public const string Notes = "OBROVIK_APP_NOTES_NOTES";
    }
}
