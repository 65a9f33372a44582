namespace TalteRex.Provider.OAuth2.Constants;

// The pages seeded into the forms collection at install; their markup is the one OAuth2Forms holds.
public static class OAuth2LoginFormHTML
{
    public const string HTMLContent = OAuth2Forms.Login;
}

public static class OAuth2SignUpFormHTML
{
    public const string HTMLContent = OAuth2Forms.Signup;
}

public static class OAuth2ConsentFormHTML
{
    public const string HTMLContent = OAuth2Forms.Consent;
}
