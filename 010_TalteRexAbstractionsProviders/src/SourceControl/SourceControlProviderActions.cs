/*
 * Lists the string identifiers for the actions a source-control provider handles: reading a
 * webhook, reporting a delivery, and listing accounts, sites and repositories. The values are
 * mutable instance fields, so they are read through an instance such as the one the matching
 * extension returns.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.SourceControl;

public class SourceControlProviderActions
{
    public string ReadWebhook = "OBROVIK_PROVIDER_SOURCE_CONTROL_READ_WEBHOOK";

    public string ReportDelivery = "OBROVIK_PROVIDER_SOURCE_CONTROL_REPORT_DELIVERY";

    public string GetAccounts = "OBROVIK_PROVIDER_SOURCE_CONTROL_GET_ACCOUNTS";

    public string GetSites = "OBROVIK_PROVIDER_SOURCE_CONTROL_GET_SITES";

    public string GetRepositories = "OBROVIK_PROVIDER_SOURCE_CONTROL_GET_REPOSITORIES";

}
