/*
 * Lists the source-control action names as string fields. They are reached through the
 * SourceControl extension on ProviderActions, which ignores its receiver and returns a new
 * instance holding these defaults each time.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.SourceControl;
public class SourceControlProviderActions {
    public string ReadWebhook = "OBROVIK_PROVIDER_SOURCE_CONTROL_READ_WEBHOOK";
    public string ReportDelivery = "OBROVIK_PROVIDER_SOURCE_CONTROL_REPORT_DELIVERY";
    public string GetAccounts = "OBROVIK_PROVIDER_SOURCE_CONTROL_GET_ACCOUNTS";
    public string GetSites = "OBROVIK_PROVIDER_SOURCE_CONTROL_GET_SITES";
    public string GetRepositories = "OBROVIK_PROVIDER_SOURCE_CONTROL_GET_REPOSITORIES";
}

public static class SourceControlProviderActionsExtension {
    public static SourceControlProviderActions SourceControl(this ProviderActions ev) => new();
}
