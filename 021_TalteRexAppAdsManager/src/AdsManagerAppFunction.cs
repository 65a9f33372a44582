namespace TalteRex.App.AdsManager;

/// <summary>Action names of the app's functions, as its manifest lists them.</summary>
public static class AdsManagerAppFunction
{
    public const string IMPORT_VIDEO_STUDIO_RENDER = "OBROVIK_APP_ADS_MANAGER_IMPORT_VIDEO_STUDIO_RENDER";
}
