/*
 * Names the database collections that hold core configs, installed components and actors, and
 * lists the JSON definition files, which also include a system access log with no constant here.
 */
namespace TalteRex.Core.Stores;

/// <summary>Well-known core system collections used to persist runtime state.</summary>
internal static class CorePersistenceCollections
{
    public const string Configs = "OBROVIK_CORE_CONFIGS";
    public const string InstalledComponents = "OBROVIK_CORE_INSTALLED_COMPONENTS";
    public const string Actors = "OBROVIK_CORE_ACTORS";

    internal static readonly string[] DefinitionFiles =
    {
        "OBROVIK_CORE_CONFIGS.json",
        "OBROVIK_CORE_INSTALLED_COMPONENTS.json",
        "OBROVIK_CORE_ACTORS.json",
        "OBROVIK_CORE_SYSTEM_ACCESS_LOG.json"
    };
}
