namespace TalteRex.Tests.Payments;

/// <summary>
/// Starts the RevenueCat stand-in (stubs/RevenueCat) and answers the host setting that points the
/// RevenueCat plugin at it.
/// </summary>
public static class RevenueCatStandIn
{
    public static Dictionary<string, string> Start(string repositoryRoot) => new()
    {
        ["OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_BASE_URL"] = StandIn.Start(repositoryRoot, "RevenueCat",
            new() { ["REVENUECAT_STUB_SECRET_KEY"] = HostFixture.SetupConfigs["OBROVIK_PLUGIN_PAYMENT_GATEWAY_REVENUECAT_SECRET_API_KEY"].ToString() }),
    };
}
