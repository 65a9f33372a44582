/*
 * Reads incoming webhooks, reports delivery and lists accounts, each from a dynamic argument bound
 * at run time.
 */
using TalteRex.Abstractions.Core;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Abstractions.Providers.SourceControl
{
    public interface ISourceControlProvider
    {
        Task<APIResult> ReadWebhook(dynamic obj);
        Task<APIResult> ReportDelivery(dynamic obj);
        Task<APIResult> GetAccounts(dynamic obj);
    }
}
