using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Secrets;
using TalteRex.Provider.Secrets;

namespace TalteRex.Tests.Security;

/// <summary>
/// The owner check of the secrets actions, run in process: no component of this program calls a
/// secrets action for another component's code, so the host cannot be made to show the refusal.
/// </summary>
public class SecretsOwnerCheckTests
{
    public class Unused : DispatchProxy
    {
        protected override object Invoke(MethodInfo targetMethod, object[] args) => null;
    }

    [Fact]
    public async Task A_component_is_refused_another_components_secret_and_passes_for_its_own()
    {
        var provider = new SecretsProvider(DispatchProxy.Create<IComponentContext, Unused>(),
            DispatchProxy.Create<IHWSEntitlements, Unused>(), NullLogger<SecretsProvider>.Instance);
        ActionCallerContextAccessor.SetCurrent(new ActionCallerContext(CallerType.Component, "OBROVIK_APP_A"));

        var refused = await provider.GetSecretAction(new GetSecretRequestModel { ComponentCode = "OBROVIK_APP_B", Key = "K" });
        var own = await provider.SetSecretAction(new SetSecretRequestModel { ComponentCode = "OBROVIK_APP_A", Key = "K", Value = "V" });

        Assert.Equal("UNAUTHORIZED_ACCESS", refused.ErrorCode);
        Assert.NotEqual("UNAUTHORIZED_ACCESS", own.ErrorCode);
    }
}
