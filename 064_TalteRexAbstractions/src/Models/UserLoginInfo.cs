/*
 * Login and account details as four optional strings, all null until set.
 */
namespace TalteRex.Abstractions.Core;

public class UserLoginInfo
{
    public string? Fullname { get; set; }
    public string? Username { get; set; }
    public string? Email { get; set; }
    public string? Password { get; set; }
}
