/*
 * Seeds, tops up and serves the HTML email templates, and routes send and validation requests to
 * an email delivery plugin. Install and UnInstall are driven phase by phase: INSTALL creates the
 * template collection from its definition file, DATA_INSTALL registers it and inserts every seeded
 * template, and the uninstall phases remove the collection information and then the collection.
 * InsertMissingTemplatesAsync is shared by the update script and SetupTemplates, and inserts only
 * the templates whose Name is not already stored. SendEmailAsync and AreParametersValid both go
 * through CallPlugin, which picks the configured default plugin or the first registered email
 * plugin.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Authorization;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.Provider.Email.Constants;
using TalteRex.Provider.Email.Extensions;

namespace TalteRex.Provider.Email;

/// <summary>
/// Depends on the injected component context for plugins, configuration, storage and database
/// actions, so every operation except the static template helpers needs that context.
/// </summary>
public class EmailProvider : TalteRexProviderBase, IEmailProvider
{
    /// <summary>
    /// Set once in the constructor and never null afterwards, because the constructor throws when
    /// it is given null.
    /// </summary>
    private readonly IComponentContext _componentContext;

    /// <summary>
    /// Pairs a collection name with the records to seed into it. Each record's Name is the key
    /// InsertMissingTemplatesAsync uses to decide what is missing. Subjects and bodies keep ${...}
    /// tokens as literal text, for example ${Username} and ${Url}. Bodies are built once, when the
    /// class is first initialised.
    /// </summary>
    public static readonly List<(string, List<Dictionary<string, object>>)> EmailTemplatesInstallData =
        new List<(string, List<Dictionary<string, object>>)>
        {
            ("OBROVIK_PROVIDER_EMAIL_TEMPLATES",
            new List<Dictionary<string, object>>
            {
                new Dictionary<string, object>
                {
                    { "Name", "Reset Password" },
                    { "Subject", "Reset Password" },
                    { "Body", BuildEmailTemplate(
                        "Reset Password",
                        "Reset your password",
                        "Hello ${Username}, we received a request to reset the password for your ${AppName} account. Click the button below to choose a new password.",
                        "Reset Password",
                        "This link expires in 1 hour and was requested from a ${OperatingSystem} device. If you didn't request a password reset, you can safely ignore this email.",
                        true
                    ) },
                },
                new Dictionary<string, object>
                {
                    { "Name", "Email Verification" },
                    { "Subject", "Email Verification" },
                    { "Body", BuildEmailTemplate(
                        "Confirm Your Email",
                        "Confirm your email address",
                        "Hello ${Username}, thanks for signing up for ${AppName}. Please confirm your email address to activate your account.",
                        "Verify Email",
                        "If you didn't create an account with ${AppName}, you can safely ignore this email.",
                        true
                    ) },
                },
                new Dictionary<string, object>
                {
                    { "Name", "Change Email" },
                    { "Subject", "Change Email" },
                    { "Body", BuildEmailTemplate(
                        "Confirm Email Change",
                        "Confirm your new email",
                        "Hello ${Username}, we received a request to change the email address on your ${AppName} account. Click the button below to confirm this change.",
                        "Confirm Change",
                        "This link expires in 1 hour and was requested from a ${OperatingSystem} device. If you didn't request this change, please secure your account or contact support.",
                        true
                    ) },
                },
                new Dictionary<string, object>
                {
                    { "Name", "New Device Sign-In" },
                    { "Subject", "New sign-in to your account" },
                    { "Body", BuildEmailTemplate(
                        "New Device Sign-In",
                        "New sign-in to your account",
                        "Hello ${Username}, your ${AppName} account was just signed into from a device we haven't seen before (${Device}) from IP ${IpAddress} at ${SignInTime} UTC. " +
                        "If this was you, no action is needed.",
                        "",
                        "If you don't recognize this activity, sign in and review your active sessions and password.",
                        false
                    ) },
                },
                new Dictionary<string, object>
                {
                    { "Name", "Account Deletion Scheduled" },
                    { "Subject", "Your account deletion is scheduled" },
                    { "Body", BuildEmailTemplate(
                        "Account Deletion Scheduled",
                        "Your account deletion is scheduled",
                        "Hello ${Username}, we received a request to delete your ${AppName} account. Your account and data will be permanently deleted on <strong>${ScheduledDeletionOn}</strong>. " +
                        "Changed your mind? Simply log back in before then, or cancel the request from your account settings, and nothing will be deleted.",
                        "",
                        "If you didn't request this, please log in and cancel the deletion immediately, or contact support.",
                        false
                    ) },
                },
                new Dictionary<string, object>
                {
                    { "Name", "Account Deletion Cancelled" },
                    { "Subject", "Your account deletion has been cancelled" },
                    { "Body", BuildEmailTemplate(
                        "Account Deletion Cancelled",
                        "Your account deletion has been cancelled",
                        "Hello ${Username}, your request to delete your ${AppName} account has been cancelled. Your account remains fully active and no data has been deleted.",
                        "",
                        "If you didn't cancel this yourself, please review your account's recent activity and secure your account.",
                        false
                    ) },
                },
                new Dictionary<string, object>
                {
                    { "Name", "Organization Invitation" },
                    { "Subject", "${InviterName} invited you to join ${OrganizationName}" },
                    { "Body", BuildEmailTemplate(
                        "Organization Invitation",
                        "You're invited to join ${OrganizationName}",
                        "${InviterName} (${InviterEmail}) invited you to join the organization ${OrganizationName} on ${AppName}. Accept the invitation to start working with them. " +
                        "If you don't have an account yet, you can create one from the same link.",
                        "View invitation",
                        "This invitation expires in 7 days. If you don't know the sender, you can ignore this email.",
                        true
                    ) },
                },
            }
        )
        };

    /// <summary>
    /// Reports this component as required.
    /// </summary>
    public override bool IsRequired => true;

    /// <summary>
    /// This code is the component identity passed to SetConfig and DeleteCollectionInformation.
    /// </summary>
    public override string GetCode() => "OBROVIK_PROVIDER_EMAIL";

    /// <summary>
    /// Fails fast on a null context, so the other members never need to check _componentContext.
    /// </summary>
    public EmailProvider(IComponentContext componentContext)
        => _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in EmailProvider");

    /// <summary>
    /// Picks one email plugin and runs the caller's delegate against it, returning whatever
    /// APIResult the delegate produces. Any exception thrown while looking up plugins or inside the
    /// delegate is logged and returned as PLUGIN_NOT_FOUND with the message "Plugin call failed".
    /// </summary>
    public async Task<APIResult> CallPlugin(Func<IEmailProviderPlugin, Task<APIResult>> func)
    {
        try
        {
            var plugins = _componentContext.GetProviderPlugins().OfType<IEmailProviderPlugin>().ToList();
            // Only plugins that implement IEmailProviderPlugin count, so plugins of other kinds do
            // not satisfy this check.
            if (!plugins.Any()) return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();

            // The as cast yields null when the default plugin is missing or is not an email
            // plugin, and the next line then falls back to the first email plugin found.
            var configuredPlugin = _componentContext.GetProviderDefaultPlugin() as IEmailProviderPlugin;
            var plugin = configuredPlugin ?? plugins.First();

            if (plugin is null) return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();

            return await func(plugin);
        }
        catch (Exception ex)
        {
            // Writes the full exception to the console before it is reduced to a generic error
            // result, since the returned result does not carry the exception details.
            Console.WriteLine($"[Error] {ex}");
            return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult("Plugin call failed");
        }
    }

    /// <summary>
    /// Hands the current and target versions, plus the single script version "0.0.10", to
    /// UpdateScriptRange.RunAsync. Each version it runs is routed to RunInstallUpdateScript with
    /// the context passed in here.
    /// </summary>
    public override async Task<APIResult> InstallUpdate(IComponentContext componentContext, string? currentVersion = null, string? targetVersion = null)
    {
        return await UpdateScriptRange.RunAsync(currentVersion, targetVersion, new[] { "0.0.10" }, version => RunInstallUpdateScript(componentContext, version));
    }

    /// <summary>
    /// Lets an authorised user add any seeded templates that are missing. The caller must be a
    /// user whose ComponentCode (the user's id) parses as a Guid, and HasAsync must grant that Guid
    /// the OBROVIK_PROVIDER_EMAIL_SETUP_TEMPLATES permission under OBROVIK_PROVIDER_EMAIL.
    /// </summary>
    public async Task<APIResult> SetupTemplates(object obj, ActionCallerContext caller)
    {
        // A null caller, a caller that is not a user, or a ComponentCode such as "abc" that is not
        // a Guid all give Guid.Empty, and the next check rejects it without calling HasAsync.
        var callerComponentId = caller?.Type == CallerType.User && Guid.TryParse(caller.ComponentCode, out var callerComponentGuid)
            ? callerComponentGuid
            : Guid.Empty;
        if (callerComponentId == Guid.Empty || !await InstanceAccess.HasAsync(_componentContext, callerComponentId, "OBROVIK_PROVIDER_EMAIL_SETUP_TEMPLATES", "OBROVIK_PROVIDER_EMAIL"))
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Only root or a system administrator with an instance policy can do this");

        // Uses this instance's context rather than a context passed in, unlike the install path.
        return await InsertMissingTemplatesAsync(_componentContext);
    }

    /// <summary>
    /// Only version "0.0.10" does any work: it inserts the missing templates. Any other version
    /// reports VERSION_UPDATED without touching data.
    /// </summary>
    public async Task<APIResult> RunInstallUpdateScript(IComponentContext componentContext, string version)
    {
        if (version == "0.0.10") return await InsertMissingTemplatesAsync(componentContext);

        return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
    }

    /// <summary>
    /// Inserts the missing templates and can be run many times: a second run finds every Name
    /// already stored and inserts nothing. Collections are processed in order, and it stops at the
    /// first insert that fails.
    /// </summary>
    private static async Task<APIResult> InsertMissingTemplatesAsync(IComponentContext componentContext)
    {
        foreach (var (collectionName, records) in EmailTemplatesInstallData)
        {
            var fetchResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel { Collection = collectionName }
            });

            // A failed fetch, or Data that is not a sequence, counts as an empty store, so every
            // template is then inserted. Strings are excluded because a string is an IEnumerable
            // of characters. Rows that are not IDictionary<string, object?> are skipped.
            var existingRows = fetchResult.Success && fetchResult.Data is IEnumerable data && data is not string
                ? data.OfType<IDictionary<string, object?>>()
                : Enumerable.Empty<IDictionary<string, object?>>();

            // Names are compared ordinally, so case matters. A row with no Name, or with a null
            // Name, contributes "".
            var names = existingRows
                .Select(row => row.TryGetValue("Name", out var n) ? n?.ToString() ?? "" : "")
                .ToHashSet(StringComparer.Ordinal);

            // For example, if the store holds only "Reset Password" and "Change Email", the other
            // five seeded records are selected. Each one is copied into a new Dictionary<string,
            // object?>, so the insert receives its own copy rather than the shared seed
            // dictionaries.
            var missing = records
                .Where(record => !names.Contains(record["Name"]?.ToString() ?? ""))
                .Select(record => new Dictionary<string, object?>(record))
                .ToList();

            // Skips the insert call entirely when nothing is missing, so a complete store needs no
            // write.
            if (missing.Count == 0) continue;

            var insertResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().InsertMultipleRecords,
                Data = new InsertMutipleRecordsModel { Collection = collectionName, Data = missing }
            });
            // Returns the failing result right away. Inserts already made for earlier collections
            // stay in place.
            if (!insertResult.Success) return insertResult;
        }
        // Also reported when called from SetupTemplates, so a successful setup returns
        // VERSION_UPDATED.
        return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
    }

    /// <summary>
    /// Joins the arguments into one fixed responsive HTML layout by plain string concatenation.
    /// Arguments are not HTML-encoded, so markup such as the &lt;strong&gt; in the deletion body
    /// renders as HTML. The layout leaves ${PreHeader}, ${AppLogo} and ${AppName} as literal
    /// tokens.
    /// </summary>
    private static string BuildEmailTemplate(
        string title,
        string heading,
        string bodyText,
        string buttonText,
        string footnote,
        bool includeCta = true)
    {
        // When includeCta is false the button and the copy-link paragraphs are left out, so no
        // ${Url} appears. The seeded templates with an empty buttonText all pass false. In this
        // interpolated verbatim string, ${{Url}} produces the literal text ${Url}.
        string cta = includeCta
            ? $@"<table role='presentation' border='0' cellpadding='0' cellspacing='0' style='margin:0 0 20px;'>
<tr><td align='center' bgcolor='#4f46e5' style='border-radius:8px;'>
<a href='${{Url}}' target='_blank' style='display:inline-block;padding:14px 32px;font-size:15px;font-weight:600;color:#ffffff;text-decoration:none;border-radius:8px;'>{buttonText}</a>
</td></tr>
</table>
<p style='margin:0 0 4px;font-size:13px;line-height:20px;color:#98a2b3;'>Or copy and paste this link into your browser:</p>
<p style='margin:0 0 20px;font-size:13px;line-height:20px;word-break:break-all;'><a href='${{Url}}' target='_blank' style='color:#4f46e5;'>${{Url}}</a></p>"
            : "";

        // This is a plain verbatim string, not interpolated, so ${...} tokens stay as written.
        // Attributes use single quotes, so the string needs no escaped double quotes.
        return @"<!DOCTYPE html><html><head><meta charset='utf-8' /><meta http-equiv='x-ua-compatible' content='ie=edge' /><title>" + title + @"</title><meta name='viewport' content='width=device-width, initial-scale=1' />
<style type='text/css'>
body,table,td,a{-webkit-text-size-adjust:100%;-ms-text-size-adjust:100%}
table,td{mso-table-lspace:0pt;mso-table-rspace:0pt}
img{-ms-interpolation-mode:bicubic;border:0;height:auto;line-height:100%;outline:none;text-decoration:none}
body{height:100% !important;margin:0 !important;padding:0 !important;width:100% !important;background-color:#f4f5f7}
a{color:#4f46e5}
</style></head>
<body style='background-color:#f4f5f7;margin:0;padding:0;font-family:Helvetica Neue,Helvetica,Arial,sans-serif;'>
<div style='display:none;max-height:0;overflow:hidden;'>${PreHeader}</div>
<table role='presentation' border='0' cellpadding='0' cellspacing='0' width='100%' style='background-color:#f4f5f7;'>
<tr><td align='center' style='padding:40px 16px;'>
<table role='presentation' border='0' cellpadding='0' cellspacing='0' width='100%' style='max-width:480px;background-color:#ffffff;border-radius:12px;overflow:hidden;box-shadow:0 1px 3px rgba(16,24,40,.08);'>
<tr><td align='center' style='padding:36px 32px 20px;'>
<img src='${AppLogo}' alt='${AppName}' width='40' height='40' style='display:block;width:40px;height:40px;border-radius:8px;margin:0 auto 12px;' />
<div style='font-size:16px;font-weight:600;color:#101828;'>${AppName}</div>
</td></tr>
<tr><td style='padding:0 32px;'><hr style='border:none;border-top:1px solid #eaecf0;margin:0;' /></td></tr>
<tr><td style='padding:32px;'>
<h1 style='margin:0 0 16px;font-size:22px;line-height:30px;font-weight:700;color:#101828;'>" + heading + @"</h1>
<p style='margin:0 0 20px;font-size:15px;line-height:24px;color:#475467;'>" + bodyText + @"</p>
" + cta + @"
<p style='margin:0;font-size:13px;line-height:20px;color:#98a2b3;'>" + footnote + @"</p>
</td></tr>
<tr><td style='padding:20px 32px;background-color:#fafafa;border-top:1px solid #eaecf0;'>
<p style='margin:0;font-size:12px;line-height:18px;color:#98a2b3;text-align:center;'>This email was sent by ${AppName}." + (includeCta ? " If you didn't request this, you can safely ignore it." : "") + @"</p>
</td></tr>
</table>
</td></tr>
</table>
</body></html>";
    }

    /// <summary>
    /// Marks the component as loaded when any provider plugin is registered. This check counts
    /// plugins of every kind, not only email plugins.
    /// </summary>
    public override void Load()
    {
        bool isProviderLoaded = true;

        // Check if the plugin is available
        if (!_componentContext.GetProviderPlugins().Any()) isProviderLoaded = false;

        this.Status = isProviderLoaded
            ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult()
            : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// Stores the default plugin code under the email default-plugin configuration key. A null
    /// configs, a missing value or a blank value falls back to the code of the first registered
    /// provider plugin.
    /// </summary>
    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        // Normalize null configs to empty dictionary
        if (configs == null) configs = new Dictionary<string, object>();

        string pluginKey = OBROVIKConfiguration.Get().Provider().Email().EmailProviderDefaultPlugin;
        string? plugin = configs.GetValueOrDefault(pluginKey)?.ToString();

        if (string.IsNullOrWhiteSpace(plugin) && !_componentContext.GetProviderPlugins().Any()) return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
        // Waits synchronously for the asynchronous SetConfig call, so this method returns only
        // after the value is stored.
        _componentContext.Config.SetConfig(GetCode(), pluginKey,
            string.IsNullOrWhiteSpace(plugin) ? _componentContext.GetProviderPlugins().First().GetCode() : plugin)
            .ConfigureAwait(false).GetAwaiter().GetResult();

        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    /// <summary>
    /// Runs one installation phase per call. PRE_INSTALL does nothing, and any phase not handled
    /// here returns COMPONENT_INSTALLED. DATA_INSTALL inserts into the collection that INSTALL
    /// creates, so it relies on INSTALL having run first. Exceptions become a GENERIC result
    /// carrying the exception message.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
    {
        try
        {
            // The collection name gives the file name, so the entry is
            // "OBROVIK_PROVIDER_EMAIL_TEMPLATES.json". This matches the collection name used in the
            // seed data.
            var fullPath = new List<string> {
                $"{EmailProviderCollections.EmailTemplates}.json",
            };

            string code = GetCode();

            if (phase == OBROVIKInstallationPhase.PreInstall)
            {
                return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
            }

            if (phase == OBROVIKInstallationPhase.Schema)
            {
                foreach (var def in fullPath)
                {
                    var action = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                        Data = new CreateCollectionUsingDefinitionFileObjectModel
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(def)
                        }
                    };

                    var result = await componentContext.Actions.RunAction(action);
                    // Stops at the first definition whose collection cannot be created and returns
                    // that failure.
                    if (!result.Success) return result;
                }
                return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
            }

            if (phase == OBROVIKInstallationPhase.Data)
            {
                foreach (var def in fullPath)
                {
                    var action = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                        Data = new InsertCollectionInformationModel
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(def)
                        }
                    };

                    var result = await componentContext.Actions.RunAction(action);
                    if (!result.Success) return result;
                }

                // Parse the user's Id for attribution; an empty Guid is allowed.
                Guid userId = Guid.Empty;
                // Id may be a Guid or anything whose ToString parses as one. A missing, null or
                // unparsable Id leaves Guid.Empty as the attribution.
                if (user != null && user.TryGetValue("Id", out var userIdRaw) && userIdRaw != null)
                {
                    if (userIdRaw is Guid g) userId = g;
                    else if (Guid.TryParse(userIdRaw.ToString(), out var parsed)) userId = parsed;
                }

                // Inserts every seeded record as-is, without checking what is already stored,
                // unlike InsertMissingTemplatesAsync.
                foreach (var (collectionName, records) in EmailTemplatesInstallData)
                {
                    var action = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().InsertMultipleRecords,
                        Data = new InsertMutipleRecordsModel
                        {
                            Collection = collectionName,
                            Data = records,
                            UserId = userId
                        }
                    };

                    var result = await componentContext.Actions.RunAction(action);
                    if (!result.Success) return result;
                }
                return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
            }

            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Reverses installation phase by phase. DATA_UN_INSTALL removes the collection information
    /// registered under this component's code, and UN_INSTALL deletes the collection itself.
    /// Unhandled phases return COMPONENT_UNINSTALLED, and exceptions become a GENERIC result.
    /// </summary>
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            // These are bare collection names with no .json suffix, because the delete actions
            // take names rather than definition files.
            var collected = new List<string>{
                $"{EmailProviderCollections.EmailTemplates}",
            };

            string code = GetCode();

            if (phase == OBROVIKUnInstallationPhase.PreUninstall)
            {
                return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
            }

            if (phase == OBROVIKUnInstallationPhase.Data)
            {
                foreach (var col in collected)
                {
                    var action = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                        Data = new DeleteCollectionInformationModel
                        {
                            Code = code,
                            CollectionName = col
                        }
                    };
                    var result = await componentContext.Actions.RunAction(action);
                    if (!result.Success) return result;
                }
                return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
            }

            if (phase == OBROVIKUnInstallationPhase.Schema)
            {
                foreach (var col in collected)
                {
                    var action = new TalteRexComponentActionRequest
                    {
                        Action = Actions.Get().Provider().Database().DeleteCollection,
                        Data = new DeleteCollectionModel
                        {
                            Collection = col
                        }
                    };
                    var result = await componentContext.Actions.RunAction(action);
                    if (!result.Success) return result;
                }
                return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
            }

            return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the database GetRecords result for the template collection unchanged, so callers
    /// receive whatever Data shape the database provider produces.
    /// </summary>
    public async Task<APIResult> GetEmailTemplates(object obj)
    {
        try
        {

            var action = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = EmailProviderCollections.EmailTemplates
                }
            };

            return await _componentContext.Actions.RunAction(action);
        }
        catch (TalteRexException ex)
        {
            // Workspace exceptions keep their own error result, while any other exception becomes
            // GENERIC with its message.
            return ex.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
        }
    }

    /// <summary>
    /// Passes the deserialised request to the chosen plugin. A missing model or request becomes an
    /// empty EmailRequest, which leaves the plugin to accept or reject it.
    /// </summary>
    public async Task<APIResult> SendEmailAsync(object obj)
    {
        var model = ActionHelper.DeserializeSingleValue<SendEmailAsyncModel>(obj);
        EmailRequest? emailRequest = model?.EmailRequest;

        return await CallPlugin(async plugin =>
            await plugin.SendEmailAsync(emailRequest ?? new EmailRequest()));
    }

    /// <summary>
    /// Runs the plugin's synchronous check through CallPlugin by wrapping its result in a completed
    /// task, then blocks for the result. A missing request is validated as an empty EmailRequest.
    /// </summary>
    public APIResult AreParametersValid(object obj)
    {
        var model = ActionHelper.DeserializeSingleValue<AreParametersValidModel>(obj);
        EmailRequest request = model?.EmailRequest ?? new EmailRequest();

        return CallPlugin(plugin => Task.FromResult(plugin.AreParametersValid(request))).GetAwaiter().GetResult();
    }
}
