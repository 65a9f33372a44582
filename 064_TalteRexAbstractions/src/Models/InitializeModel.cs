/*
 * Two request shapes with the same four optional string fields, all null until set; nothing here
 * checks that any of them is filled in.
 */
namespace TalteRex.Abstractions.Core;

public class InitializeModel
{
    public string? Username { get; set; }
    public string? Fullname { get; set; }
    public string? Email { get; set; }
    public string? Password { get; set; }
}

public class InitializeRequest
{
    public string? Username { get; set; }
    public string? Fullname { get; set; }
    public string? Email { get; set; }
    public string? Password { get; set; }
}
