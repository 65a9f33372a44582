namespace TalteRex.Provider.Authentication;

/// <summary>The Login action's payload: a username or an email, and the password.</summary>
public class LoginModel
{
    public string? Username { get; set; }
    public string? Email { get; set; }
    public string? Password { get; set; }
}
