/*
 * Mutable data carrier of four nullable string properties, with no behaviour of its own.
 */
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Abstractions.Core;

public class InstallModel
{
    public string? Code { get; set; }
    public string? Version { get; set; }
    public string? Type { get; set; }
    public string? Function { get; set; }
}
