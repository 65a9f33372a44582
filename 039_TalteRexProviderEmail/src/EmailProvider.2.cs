/*
 * Email provider component that hands sending and parameter validation to one registered email
 * plugin, and installs or removes a single template collection through database-provider actions.
 * SendEmailAsync and AreParametersValid deserialize the incoming object and go through CallPlugin,
 * which picks the configured default plugin or else the first email plugin and turns exceptions
 * into an error result. Install and UnInstall are called once per phase; each phase issues one
 * action per collection and stops at the first failed result. EmailTemplatesInstallData holds six
 * template records whose HTML bodies BuildEmailTemplate produces when the type is initialized.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Email;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Provider.Email.Extensions;
using TalteRex.Provider.Email.Constants;

namespace TalteRex.Provider.Email;

/// <summary>
/// The only instance state is the injected component context; plugin lookup, configuration writes
/// and installation file reads all go through it.
/// </summary>
public class EmailProvider : TalteRexProviderBase, IEmailProvider
{
    /// <summary>
    /// Set once by the constructor, which rejects null, so every member can use it without a null
    /// check.
    /// </summary>
    private readonly IComponentContext _componentContext;
    public override bool IsRequired => true;
    /// <summary>
    /// Serves as the configuration scope in SaveConfiguration and as the owner code sent when
    /// collection information is deleted during uninstall.
    /// </summary>
    public override string GetCode() => "OBROVIK_PROVIDER_EMAIL";

    /// <summary>
    /// Renders an HTML email template. When <paramref name="includeCta"/> is true the body includes a
    /// primary call-to-action button plus a plain-link fallback; otherwise the body ends with the
    /// footnote (used for informational emails such as device sign-in alerts and deletion notices).
    /// </summary>
    private static string BuildEmailTemplate(string title, string heading, string bodyText, string buttonText, string footnote, bool includeCta = true)
    {
        // The call-to-action block is a styled button plus a raw copy of the link, both pointing
        // at the literal ${Url} token. These are ordinary string literals, not interpolated
        // strings, so every ${...} token is stored exactly as written. buttonText is inserted
        // verbatim. When includeCta is false, the block is an empty string and buttonText is
        // ignored.
        string cta = includeCta
            ? "<table role='presentation' border='0' cellpadding='0' cellspacing='0' style='margin:0 0 20px;'>\n"
              + "<tr><td align='center' bgcolor='#4f46e5' style='border-radius:8px;'>\n"
              + "<a href='${Url}' target='_blank' style='display:inline-block;padding:14px 32px;font-size:15px;font-weight:600;color:#ffffff;text-decoration:none;border-radius:8px;'>" + buttonText + "</a>\n"
              + "</td></tr>\n</table>\n"
              + "<p style='margin:0 0 4px;font-size:13px;line-height:20px;color:#98a2b3;'>Or copy and paste this link into your browser:</p>\n"
              + "<p style='margin:0 0 20px;font-size:13px;line-height:20px;word-break:break-all;'><a href='${Url}' target='_blank' style='color:#4f46e5;'>${Url}</a></p>"
            : "";
        // The layout is table-based with inline styles: a grey outer background, then a centred
        // card capped at 480px with a logo and ${AppName} header, a divider, heading, body,
        // optional CTA and footnote, then a footer. title, heading, bodyText and footnote are
        // concatenated verbatim, so they can carry markup such as <strong> or further ${...}
        // tokens. The hidden div holds the ${PreHeader} token, and the footer adds the ignore-this
        // sentence only when includeCta is true.
        return "<!DOCTYPE html><html><head>"
            + "<meta charset='utf-8' />"
            + "<meta http-equiv='x-ua-compatible' content='ie=edge' />"
            + "<title>" + title + "</title>"
            + "<meta name='viewport' content='width=device-width, initial-scale=1' />\n"
            + "<style type='text/css'>\n"
            + "body,table,td,a{-webkit-text-size-adjust:100%;-ms-text-size-adjust:100%}\n"
            + "table,td{mso-table-lspace:0pt;mso-table-rspace:0pt}\n"
            + "img{-ms-interpolation-mode:bicubic;border:0;height:auto;line-height:100%;outline:none;text-decoration:none}\n"
            + "body{height:100% !important;margin:0 !important;padding:0 !important;width:100% !important;background-color:#f4f5f7}\n"
            + "a{color:#4f46e5}\n"
            + "</style></head>\n"
            + "<body style='background-color:#f4f5f7;margin:0;padding:0;font-family:Helvetica Neue,Helvetica,Arial,sans-serif;'>\n"
            + "<div style='display:none;max-height:0;overflow:hidden;'>${PreHeader}</div>\n"
            + "<table role='presentation' border='0' cellpadding='0' cellspacing='0' width='100%' style='background-color:#f4f5f7;'>\n"
            + "<tr><td align='center' style='padding:40px 16px;'>\n"
            + "<table role='presentation' border='0' cellpadding='0' cellspacing='0' width='100%' style='max-width:480px;background-color:#ffffff;border-radius:12px;overflow:hidden;box-shadow:0 1px 3px rgba(16,24,40,.08);'>\n"
            + "<tr><td align='center' style='padding:36px 32px 20px;'>\n"
            + "<img src='${AppLogo}' alt='${AppName}' width='40' height='40' style='display:block;width:40px;height:40px;border-radius:8px;margin:0 auto 12px;' />\n"
            + "<div style='font-size:16px;font-weight:600;color:#101828;'>${AppName}</div>\n"
            + "</td></tr>\n"
            + "<tr><td style='padding:0 32px;'><hr style='border:none;border-top:1px solid #eaecf0;margin:0;' /></td></tr>\n"
            + "<tr><td style='padding:32px;'>\n"
            + "<h1 style='margin:0 0 16px;font-size:22px;line-height:30px;font-weight:700;color:#101828;'>" + heading + "</h1>\n"
            + "<p style='margin:0 0 20px;font-size:15px;line-height:24px;color:#475467;'>" + bodyText + "</p>\n"
            + cta + "\n"
            + "<p style='margin:0;font-size:13px;line-height:20px;color:#98a2b3;'>" + footnote + "</p>\n"
            + "</td></tr>\n"
            + "<tr><td style='padding:20px 32px;background-color:#fafafa;border-top:1px solid #eaecf0;'>\n"
            + "<p style='margin:0;font-size:12px;line-height:18px;color:#98a2b3;text-align:center;'>This email was sent by ${AppName}." + (includeCta ? " If you didn't request this, you can safely ignore it." : "") + "</p>\n"
            + "</td></tr>\n"
            + "</table>\n"
            + "</td></tr>\n"
            + "</table>\n"
            + "</body></html>";
    }

    /// <summary>
    /// Marks the component as loaded when at least one provider plugin is registered. It does not
    /// check whether any of them implements IEmailProviderPlugin.
    /// </summary>
    public override void Load()
    {
        bool loaded = true;
        var providerPlugins = _componentContext.GetProviderPlugins();

        // Check plugins
        if (!providerPlugins.Any())
        {
            loaded = false;
        }

        // Status is reassigned on every call, so calling Load again reflects the current plugin
        // list.
        Status = loaded
            ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult()
            : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// Stores which plugin is the default, under this provider's code. A null configs is treated as
    /// an empty dictionary, which leads to the fallback below.
    /// </summary>
    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        configs ??= new Dictionary<string, object>();
        // The same key is used both to read the value from configs and to write it into
        // configuration.
        var defaultKey = OBROVIKConfiguration.Get().Provider().Email().EmailProviderDefaultPlugin;

        // The value is turned into a string with ToString. A missing key, a null value or a blank
        // string all lead to the fallback.
        var pluginCode = configs.GetValueOrDefault(defaultKey)?.ToString();
        // The fallback is the code of the first registered plugin, whatever its type. With no
        // plugins, First throws and nothing here catches it. The asynchronous SetConfig is waited
        // on synchronously, and success is reported whenever it returns without throwing.
        _componentContext.Config.SetConfig(
            GetCode(),
            defaultKey,
            string.IsNullOrWhiteSpace(pluginCode)
                ? _componentContext.GetProviderPlugins().First().GetCode()
                : pluginCode
        ).ConfigureAwait(false).GetAwaiter().GetResult();

        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    /// <summary>
    /// Runs one installation phase per call. Init does nothing; Schema creates the collections from
    /// their definition files; Data registers collection information and then inserts the default
    /// templates; any other phase reports the component as installed. Definition files are read
    /// through the context given to the constructor, while actions run through the componentContext
    /// argument.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user = null)
    {
        try
        {
            // Both the Schema and Data phases loop over this list. The file name matches the
            // EmailProviderCollections.EmailTemplates collection name.
            List<string> definitionFilesName =
            [
                "OBROVIK_PROVIDER_EMAIL_TEMPLATES.json",
            ];

            string code = GetCode();

            if (phase == OBROVIKInstallationPhase.Init)
            {
                return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
            }
            else if (phase == OBROVIKInstallationPhase.Schema)
            {
                // One CreateCollectionUsingDefinitionFileObject action is sent per file, carrying
                // the file contents as read from installation storage.
                foreach (var fileName in definitionFilesName)
                {
                    TalteRexComponentActionRequest request = new()
                    {
                        Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                        Data = new CreateCollectionUsingDefinitionFileObjectModel()
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(fileName)
                        }
                    };

                    var result = await componentContext.Actions.RunAction(request);
                    // The first failing action's result is returned as is. Later files are
                    // skipped, and collections already created remain.
                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
            }
            else if (phase == OBROVIKInstallationPhase.Data)
            {
                // Register the collection schemas with the database provider first.
                foreach (var fileName in definitionFilesName)
                {
                    // The same definition file is sent again, this time as
                    // InsertCollectionInformation, so the collection is registered before any
                    // records are inserted into it below.
                    TalteRexComponentActionRequest request = new()
                    {
                        Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                        Data = new InsertCollectionInformationModel()
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(fileName)
                        }
                    };

                    var result = await componentContext.Actions.RunAction(request);
                    if (!result.Success)
                    {
                        return result;
                    }
                }

                // Then insert the default email template records.
                Guid userId = Guid.Empty;
                // The installing user's Id may arrive as a Guid or as any value whose string form
                // parses as one. A null user, a missing or null Id, or a value such as "admin"
                // that does not parse leaves Guid.Empty as the UserId sent with the inserts.
                if (user is not null && user.TryGetValue("Id", out var idValue) && idValue is not null)
                {
                    if (idValue is Guid guidValue)
                        userId = guidValue;
                    else if (Guid.TryParse(idValue.ToString(), out var parsedId))
                        userId = parsedId;
                }
                // EmailTemplatesInstallData has one entry, so this loop sends a single
                // InsertMultipleRecords action carrying all six template records.
                foreach (var (collectionName, records) in EmailTemplatesInstallData)
                {
                    TalteRexComponentActionRequest request = new()
                    {
                        Action = Actions.Get().Provider().Database().InsertMultipleRecords,
                        Data = new InsertMutipleRecordsModel()
                        {
                            Collection = collectionName,
                            Data = records,
                            UserId = userId
                        }
                    };

                    var result = await componentContext.Actions.RunAction(request);
                    // A failed insert ends the phase with that result, even though the collection
                    // information registered above stays in place.
                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
            }

            // Reached for any phase other than Init, Schema and Data.
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            // Any exception thrown during a phase is returned as a GENERIC error that carries its
            // message.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                $"Plugin call failed: {ex.Message}"
            );
        }
    }

    /// <summary>
    /// Mirrors Install phase by phase. Data removes the collection information registered under
    /// this provider's code, Schema deletes the collections themselves, Init does nothing, and any
    /// other phase reports the component as uninstalled. It works from collection names rather than
    /// definition files.
    /// </summary>
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            // This literal matches EmailProviderCollections.EmailTemplates, the name the install
            // data inserts into.
            List<string> collections =
            [
                "OBROVIK_PROVIDER_EMAIL_TEMPLATES",
            ];

            string code = GetCode();

            if (phase == OBROVIKUnInstallationPhase.Init)
            {
                return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
            }
            else if (phase == OBROVIKUnInstallationPhase.Data)
            {
                foreach (var collection in collections)
                {
                    // Both the provider code and the collection name are sent to identify which
                    // information record to delete.
                    TalteRexComponentActionRequest request = new()
                    {
                        Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                        Data = new DeleteCollectionInformationModel()
                        {
                            Code = code,
                            CollectionName = collection,
                        }
                    };

                    var result = await componentContext.Actions.RunAction(request);
                    // Stops at the first failed deletion and returns that result, leaving any
                    // remaining collections registered.
                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
            }
            else if (phase == OBROVIKUnInstallationPhase.Schema)
            {
                // Drops each collection. A failure returns immediately, so later collections in
                // the list are not deleted.
                foreach (var collection in collections)
                {
                    TalteRexComponentActionRequest request = new()
                    {
                        Action = Actions.Get().Provider().Database().DeleteCollection,
                        Data = new DeleteCollectionModel()
                        {
                            Collection = collection,
                        }
                    };

                    var result = await componentContext.Actions.RunAction(request);
                    if (!result.Success)
                    {
                        return result;
                    }
                }

                return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
            }

            // Reached for any phase other than Init, Data and Schema.
            return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            // Exceptions are handled the same way as in Install.
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(
                $"Plugin call failed: {ex.Message}"
            );
        }
    }

    /// <summary>
    /// The context must be non-null; a null one throws InvalidOperationException at construction.
    /// </summary>
    public EmailProvider(IComponentContext componentContext)
    {
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in EmailProvider");
    }

    /// <summary>
    /// Chooses the email plugin and runs func on it. Only plugins implementing IEmailProviderPlugin
    /// count; if there are none, PLUGIN_NOT_FOUND is returned without calling func.
    /// </summary>
    public async Task<APIResult> CallPlugin(System.Func<IEmailProviderPlugin, Task<APIResult>> func)
    {
        try
        {
            var providerPlugins = _componentContext.GetProviderPlugins().OfType<IEmailProviderPlugin>().ToList();
            if (providerPlugins.Count == 0)
            {
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
            }

            // The configured default is used only if it is itself an email plugin. Otherwise,
            // including when no default is set, the first email plugin in the list from
            // GetProviderPlugins is used.
            var defaultPlugin = _componentContext.GetProviderDefaultPlugin() as IEmailProviderPlugin;
            var plugin = defaultPlugin ?? providerPlugins.First();

            if (plugin is null)
            {
                return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
            }

            // func's result is returned unchanged.
            return await func.Invoke(plugin);
        }
        catch (Exception ex)
        {
            // Exceptions raised while choosing the plugin, or inside func itself such as a failing
            // send, are all reported as PLUGIN_NOT_FOUND with the exception message.
            return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult(
                $"Plugin call failed: {ex.Message}"
            );
        }
    }

    /// <summary>
    /// A null model or a null EmailRequest results in an empty EmailRequest being passed to the
    /// plugin's SendEmailAsync.
    /// </summary>
    public async Task<APIResult> SendEmailAsync(object obj)
    {
        // Deserialization runs before CallPlugin, outside its try block.
        var requestData = ActionHelper.DeserializeSingleValue<SendEmailAsyncModel>(obj);
        var emailRequest = requestData?.EmailRequest;

        return await CallPlugin(async plugin =>
        {
            return await plugin.SendEmailAsync(emailRequest ?? new EmailRequest());
        });
    }

    /// <summary>
    /// Synchronous counterpart to SendEmailAsync: the plugin's validation result is wrapped in a
    /// completed task so it can pass through CallPlugin, and the call is then waited on with
    /// GetAwaiter().GetResult().
    /// </summary>
    public APIResult AreParametersValid(object obj)
    {
        var requestData = ActionHelper.DeserializeSingleValue<AreParametersValidModel>(obj);
        // A missing model or request falls back to an empty EmailRequest, which is what the plugin
        // then validates.
        var request = requestData?.EmailRequest ?? new EmailRequest();

        return CallPlugin(async plugin =>
        {
            // The plugin check runs synchronously. If it throws, CallPlugin catches the exception
            // and returns PLUGIN_NOT_FOUND.
            var result = plugin.AreParametersValid(request);
            return await Task.FromResult(result);
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Default email templates installed into each workspace's OBROVIK_PROVIDER_EMAIL_TEMPLATES collection.
    /// </summary>
    public static readonly List<(string Collection, List<Dictionary<string, object>> Records)> EmailTemplatesInstallData = new()
    {
        (EmailProviderCollections.EmailTemplates, new List<Dictionary<string, object>>
        {
            new()
            {
                { "Name", "Reset Password" },
                { "Subject", "Reset Password" },
                { "Body", BuildEmailTemplate(
                    title: "Reset Password",
                    heading: "Reset your password",
                    bodyText: "Hello ${Username}, we received a request to reset the password for your ${AppName} account. Click the button below to choose a new password.",
                    buttonText: "Reset Password",
                    footnote: "This link expires in 1 hour and was requested from a ${OperatingSystem} device. If you didn't request a password reset, you can safely ignore this email." ) }
            },
            new()
            {
                { "Name", "Email Verification" },
                { "Subject", "Email Verification" },
                { "Body", BuildEmailTemplate(
                    title: "Confirm Your Email",
                    heading: "Confirm your email address",
                    bodyText: "Hello ${Username}, thanks for signing up for ${AppName}. Please confirm your email address to activate your account.",
                    buttonText: "Verify Email",
                    footnote: "If you didn't create an account with ${AppName}, you can safely ignore this email." ) }
            },
            new()
            {
                { "Name", "Change Email" },
                { "Subject", "Change Email" },
                { "Body", BuildEmailTemplate(
                    title: "Confirm Email Change",
                    heading: "Confirm your new email",
                    bodyText: "Hello ${Username}, we received a request to change the email address on your ${AppName} account. Click the button below to confirm this change.",
                    buttonText: "Confirm Change",
                    footnote: "This link expires in 1 hour and was requested from a ${OperatingSystem} device. If you didn't request this change, please secure your account or contact support." ) }
            },
            new()
            {
                { "Name", "New Device Sign-In" },
                { "Subject", "New sign-in to your account" },
                { "Body", BuildEmailTemplate(
                    title: "New Device Sign-In",
                    heading: "New sign-in to your account",
                    bodyText: "Hello ${Username}, your ${AppName} account was just signed into from a device we haven't seen before (${Device}) from IP ${IpAddress} at ${SignInTime} UTC. If this was you, no action is needed.",
                    buttonText: "",
                    footnote: "If you don't recognize this activity, sign in and review your active sessions and password.",
                    includeCta: false ) }
            },
            new()
            {
                { "Name", "Account Deletion Scheduled" },
                { "Subject", "Your account deletion is scheduled" },
                { "Body", BuildEmailTemplate(
                    title: "Account Deletion Scheduled",
                    heading: "Your account deletion is scheduled",
                    bodyText: "Hello ${Username}, we received a request to delete your ${AppName} account. Your account and data will be permanently deleted on <strong>${ScheduledDeletionOn}</strong>. Changed your mind? Simply log back in before then, or cancel the request from your account settings, and nothing will be deleted.",
                    buttonText: "",
                    footnote: "If you didn't request this, please log in and cancel the deletion immediately, or contact support.",
                    includeCta: false ) }
            },
            new()
            {
                { "Name", "Account Deletion Cancelled" },
                { "Subject", "Your account deletion has been cancelled" },
                { "Body", BuildEmailTemplate(
                    title: "Account Deletion Cancelled",
                    heading: "Your account deletion has been cancelled",
                    bodyText: "Hello ${Username}, your request to delete your ${AppName} account has been cancelled. Your account remains fully active and no data has been deleted.",
                    buttonText: "",
                    footnote: "If you didn't cancel this yourself, please review your account's recent activity and secure your account.",
                    includeCta: false ) }
            }
        }),
    };
}
