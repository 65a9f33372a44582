namespace TalteRex.Core.Stores;

/// <summary>
/// Collection names used for the core's persisted data.
/// </summary>
internal static class CorePersistenceCollections
{
    /// <summary>
    /// These names must match the definition file names listed below, which are built from them.
    /// </summary>
    public const string Configs = "OBROVIK_CORE_CONFIGS";
    public const string InstalledComponents = "OBROVIK_CORE_INSTALLED_COMPONENTS";

    /// <summary>File names of the core collection definitions.</summary>
    internal static readonly string[] DefinitionFiles =
    [
        Configs + ".json",
        InstalledComponents + ".json",
    ];
}
