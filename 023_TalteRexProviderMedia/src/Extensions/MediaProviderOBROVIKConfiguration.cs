namespace TalteRex.Provider.Media.Extensions
{
    public class MediaProviderOBROVIKConfiguration
    {
        public string MediaProviderDefaultPlugin = "OBROVIK_PROVIDER_MEDIA_DEFAULT_PLUGIN";
    }
}
