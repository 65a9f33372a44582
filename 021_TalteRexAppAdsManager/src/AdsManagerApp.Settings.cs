/*
 * Reads a project's posting rules from its stored settings, names the users a campaign view shows,
 * and turns an exception into the result a caller gets.
 */
using System.Globalization;
using TalteRex.Abstractions.Core;
using TalteRex.App.AdsManager.Constants;
using TalteRex.App.AdsManager.Meta;
using Microsoft.Extensions.Logging;

namespace TalteRex.App.AdsManager;

public partial class AdsManagerApp
{
    /// <summary>
    /// Posting rules of one project. QuietHours reads "HH:mm-HH:mm"; an unknown time zone reads as
    /// UTC; AllowedTargets keeps the known targets it names, or all of them when it names none.
    /// </summary>
    private PostingSettings ReadPostingSettings(Guid projectId)
    {
        Dictionary<string, string> settings = ReadProjectSettings(projectId);
        string Read(string field) => settings.GetValueOrDefault(field)?.Trim() ?? "";

        List<string> targets = Read(AdsManagerProjectFields.AllowedTargets)
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(target => target.ToUpperInvariant())
            .Where(PostTargets.All.Contains)
            .Distinct()
            .ToList();
        string[] quiet = Read(AdsManagerProjectFields.QuietHours).Split('-', StringSplitOptions.TrimEntries);
        TimeOnly? QuietAt(int index) => quiet.Length == 2 && TimeOnly.TryParseExact(quiet[index], "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out TimeOnly at) ? at : null;
        TimeZoneInfo zone = Zone(Read(AdsManagerProjectFields.PostingTimezone));

        return new PostingSettings
        {
            PageId = Read(AdsManagerProjectFields.PageId),
            IgAccountId = Read(AdsManagerProjectFields.IgAccountId),
            TimeZone = zone,
            TimeZoneName = zone.Id,
            AllowedTargets = targets.Count > 0 ? targets : PostTargets.All.ToList(),
            MaxPostsPerDay = int.TryParse(Read(AdsManagerProjectFields.MaxPostsPerDay), NumberStyles.Integer, CultureInfo.InvariantCulture, out int max) && max > 0 ? max : null,
            QuietStart = QuietAt(0) is { } start && QuietAt(1) is not null ? start : null,
            QuietEnd = QuietAt(0) is not null && QuietAt(1) is { } end ? end : null,
            ApproverEmails = SplitEmails(Read(AdsManagerProjectFields.ApproverEmails)),
            AllowSelfApproval = bool.TryParse(Read(AdsManagerProjectFields.AllowSelfApproval), out bool self) && self,
        };
    }

    /// <summary>The display name of a user id among the users already read; null for no id.</summary>
    private static string? Name(Guid? id, Dictionary<Guid, Dictionary<string, object?>> users) =>
        id is null ? null : DisplayName(users.GetValueOrDefault(id.Value));

    /// <summary>The result Run gives for the same exception.</summary>
    private APIResult HandleInternal(Exception exception)
    {
        switch (exception)
        {
            case AdsManagerResultException result: return result.Result;
            case MetaApiException meta:
                return (meta.IsAuthError ? ErrorCodes.Get().AdsManagerApp().META_AUTH_FAILED
                    : meta.IsRateLimit ? ErrorCodes.Get().AdsManagerApp().META_RATE_LIMITED
                    : ErrorCodes.Get().AdsManagerApp().META_ERROR).GetAPIResult(meta.Display);
            case TalteRexException talteRex: return talteRex.GetAPIResult();
            default:
                _logger.LogError(exception, "[AdsManager] SendConversionEvent failed");
                return GenericErrorCodesExtension.Generic(ErrorCodes.Get()).GENERIC.GetAPIResult($"SendConversionEvent failed: {exception.Message}");
        }
    }
}
