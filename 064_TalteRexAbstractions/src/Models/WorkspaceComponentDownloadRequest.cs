/*
 * Lists the provider, plugin and app names to download; each list is init-only and starts as an
 * empty array rather than null.
 */
namespace TalteRex.Abstractions.Core;

using System.Collections.Generic;

public sealed class WorkspaceComponentDownloadRequest
{
    public IReadOnlyList<string> Providers { get; init; } = System.Array.Empty<string>();

    public IReadOnlyList<string> Plugins { get; init; } = System.Array.Empty<string>();

    public IReadOnlyList<string> Apps { get; init; } = System.Array.Empty<string>();
}
