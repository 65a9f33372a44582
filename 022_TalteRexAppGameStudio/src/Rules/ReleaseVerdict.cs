/*
 * Pass and Fail build a verdict with Ok fixed to true or false and the given detail.
 */
namespace TalteRex.App.GameStudio.Rules;

/// <summary>
/// An allow/deny outcome with its reason in words.
/// </summary>
public sealed record ReleaseVerdict(bool Ok, string Detail)
{
    public static ReleaseVerdict Pass(string detail) => new(true, detail);
    public static ReleaseVerdict Fail(string detail) => new(false, detail);
}
