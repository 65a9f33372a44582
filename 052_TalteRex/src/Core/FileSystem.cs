/*
 * Paths in the data root's components area, and reading the JSON files found there.
 */
using System.Text.Json;

namespace TalteRex.Core;

public static class FileSystem
{
    /// <summary>The components folder of one kind: core, providers, plugins, apps or themes.</summary>
    public static string GetPathInConfigurations(string folder) =>
        Path.Combine(TalteRexPaths.GetRootPath(), "components", folder);

    public static T ReadJsonString<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
}
