/*
 * Declares webhook reading, delivery reporting and account listing for source control, each taking
 * one untyped object.
 */
using TalteRex.Abstractions.Core;
namespace TalteRex.Abstractions.Providers.SourceControl;

public interface ISourceControlProvider
{
    Task<APIResult> ReadWebhook(object obj);
    Task<APIResult> ReportDelivery(object obj);
    Task<APIResult> GetAccounts(object obj);
}
