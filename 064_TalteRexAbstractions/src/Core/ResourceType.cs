/*
 * Lists resource kinds: collection, plugin, provider and app.
 */
namespace TalteRex.Abstractions.Core
{
    public enum ResourceType
    {
        Collection,
        Plugin,
        Provider,
        App
    }
}
