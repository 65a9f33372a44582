using System.Text.Json;

namespace TalteRex.Tests.Authorization;

[Collection(HostCollection.Name)]
public class AuthorizationGateTests(HostFixture host)
{
    private static string ErrorCode(JsonElement result) => result.GetProperty("ErrorCode").GetString();

    [Fact]
    public async Task Gate_lets_a_public_action_through_without_login_and_refuses_a_protected_one()
    {
        var open = await host.RunAction("OBROVIK_CORE_IS_INITIALIZED", new { });
        Assert.NotEqual("UNAUTHORIZED_ACCESS", ErrorCode(open));

        var closed = await host.RunAction("OBROVIK_PLUGIN_AUTHORIZATION_ACCESS_MANAGER_GET_POLICY_DATA", new { });
        Assert.False(closed.GetProperty("Success").GetBoolean());
        Assert.Equal("UNAUTHORIZED_ACCESS", ErrorCode(closed));
    }
}
