/*
 * A success flag with an optional list of package Id and Version pairs; Data may be null.
 */
namespace TalteRex.Abstractions.Core;

using System.Collections.Generic;

public class PackageVersionsResponse
{
    public bool Success { get; set; }
    public List<PackageVersion>? Data { get; set; }
}

public class PackageVersion
{
    public string? Id { get; set; }
    public string? Version { get; set; }
}
