namespace TalteRex.App.MediaLibrary.Interfaces
{
    /// <summary>
    /// The media library app has lifecycle members only, so its contract declares nothing more.
    /// </summary>
    public interface IMediaLibraryApp
    {
    }
}
