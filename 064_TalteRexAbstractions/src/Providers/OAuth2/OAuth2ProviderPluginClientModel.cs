namespace TalteRex.Abstractions.Providers.OAuth2
{
    /// <summary>
    /// The columns of a client record in the OAuth2 clients collection.
    /// </summary>
    public class OAuth2ProviderPluginClientModel
    {
        public string ClientId { get; set; } = "";
        public string Name { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string Description { get; set; } = "";
        public string RedirectUrls { get; set; } = "";
    }

    /// <summary>
    /// A user record as the OAuth2 plugin looks it up, by its Id column.
    /// </summary>
    public class OAuth2User
    {
        public Guid Id { get; set; }
    }
}
