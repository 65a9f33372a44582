/*
 * Manages the media component's lifecycle and its media listings. Load and SaveConfiguration use
 * the context captured at construction to find plugins and store the default plugin. Install,
 * UnInstall and InstallUpdate run database actions through the context passed to each call, one
 * phase or version at a time, and return the first failed result. Tables are created in
 * the Schema phase, then registered and filled with six media types in the Data phase. Uninstall walks
 * the tables in reverse order. GetMedia forwards to a plugin and removes the URL from rows of one
 * media source.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Database;
using TalteRex.Abstractions.Providers.Media;
using TalteRex.Provider.Media.Extensions;
using Microsoft.AspNetCore.Http;

namespace TalteRex.Provider.Media;
public partial class MediaProvider : TalteRexProviderBase, IMediaProvider
{
    public IHttpContextAccessor _httpContextAccessor;
    private readonly IComponentContext _componentContext;
    private const int FolderNameMaxLength = 256;
    internal const string VisibilityAttribute = "Visibility";
    internal const string PrivateVisibility = "Private";
    internal const string PublicVisibility = "Public";

    public override bool IsRequired => true;

    /// <summary>
    /// Pairs one collection name with the rows seeded into it during the Data phase. Each Id is parsed
    /// from a fixed literal, so every installation gives a media type the same Id.
    /// </summary>
    private readonly List<(string collection, List<Dictionary<string, object>> data)> MediaInstallData = [
    (
            "OBROVIK_PROVIDER_MEDIA_MEDIA_TYPES",
            [
                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("8286f2f5-76dd-4371-a9bf-0c6e522e6191") },
                    { "Name", "Image"},
                    { "Description", "Image" },
                },
                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("21291e97-6a27-469e-8580-7d4da4440ca1") },
                    { "Name", "Video"},
                    { "Description", "Video" },
                },
                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("d24a0d92-fc2b-403a-a661-bb19c4e3d4b4") },
                    { "Name", "Audio"},
                    { "Description", "Audio" },
                },

                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("026c09e2-69c1-46f0-872a-1ea26c95113e") },
                    { "Name", "Document"},
                    { "Description", "Document" },
                },
                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("99e4321a-8699-43f4-92eb-253c26358254") },
                    { "Name", "Archive"},
                    { "Description", "Archive" },
                },
                new Dictionary<string, object>
                {
                    { "Id", Guid.Parse("3d313420-ac79-4e68-a44b-97113a1c6391") },
                    { "Name", "Other"},
                    { "Description", "Other" },
                },
            ]
    ),
        ];
    public MediaProvider(IComponentContext componentContext, IHttpContextAccessor httpContextAccessor)
    {
        // Only the component context is checked here; a null accessor is stored as it is.
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in MediaProvider");
        _httpContextAccessor = httpContextAccessor;
    }
    public override string GetCode()
    {
        return "OBROVIK_PROVIDER_MEDIA";
    }

    /// <summary>
    /// Status is set to loaded only when GetProviderPlugins returns at least one plugin; with none,
    /// Status is set to not loaded.
    /// </summary>
    public override void Load()
    {
        bool _status = true;

        // Check if at least one plugin is installed
        if (!_componentContext.GetProviderPlugins().Any())
        {
            _status = false;
        }

        Status = _status
            ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult()
            : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
    }

    /// <summary>
    /// A null configs is treated as empty. A missing, empty or whitespace value falls back to the
    /// code of the first plugin, so the saved default always names a plugin. With no plugins,
    /// PLUGIN_NOT_FOUND is returned.
    /// </summary>
    public override APIResult SaveConfiguration(Dictionary<string, object>? configs)
    {
        configs ??= [];
        string configKey = OBROVIKConfiguration.Get().Provider().Media().MediaProviderDefaultPlugin;
        string? configValue = configs.GetValueOrDefault(configKey)?.ToString();
        if (string.IsNullOrWhiteSpace(configValue) && !_componentContext.GetProviderPlugins().Any()) return ErrorCodes.Get().TalteRex().PLUGIN_NOT_FOUND.GetAPIResult();
        // SetConfig is awaited synchronously, so this call blocks until the setting is stored.
        _componentContext.Config.SetConfig(GetCode(), configKey, string.IsNullOrWhiteSpace(configValue) ? _componentContext.GetProviderPlugins().First().GetCode() : configValue).ConfigureAwait(false).GetAwaiter().GetResult();
        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }

    /// <summary>
    /// Each call handles one phase. The Data phase inserts into the tables that the Schema phase created.
    /// A phase not handled below returns COMPONENT_INSTALLED, and any exception becomes a GENERIC
    /// result carrying the exception message.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, dynamic?>? user = null)
    {
        try
        {
            string code = GetCode();
            // Folders come before media because media later holds a FolderId foreign key to
            // folders. UnInstall deletes the same tables in the opposite order.
            List<string> collections = new() { "OBROVIK_PROVIDER_MEDIA_MEDIA_TYPES.json", "OBROVIK_PROVIDER_MEDIA_FOLDERS.json", "OBROVIK_PROVIDER_MEDIA_FOLDER_FAVORITES.json", "OBROVIK_PROVIDER_MEDIA_MEDIA.json" };

            if (phase == OBROVIKInstallationPhase.PreInstall)
            {
                return SuccessCodes.Get().TalteRex().PRE_INSTALLED.GetAPIResult();
            }
            else if (phase == OBROVIKInstallationPhase.Schema)
            {
                // Creation stops at the first failing table and returns its result. Tables created
                // before it are not removed.
                foreach (string collection in collections)
                {
                    TalteRexComponentActionRequest createReq = new()
                    {
                        Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
                        Data = new CreateCollectionUsingDefinitionFileObjectModel
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(filename: collection)
                        }
                    };
                    APIResult ddlResult = await componentContext.Actions.RunAction(createReq);
                    if (!ddlResult.Success)
                    {
                        return ddlResult;
                    }

                }
                return SuccessCodes.Get().TalteRex().SCHEMA_INSTALLED.GetAPIResult();
            }
            else if (phase == OBROVIKInstallationPhase.Data)
            {
                // The same definition files are read again and registered as collection
                // information, before any rows are seeded into them.
                foreach (string collection in collections)
                {
                    TalteRexComponentActionRequest insertReq = new()
                    {
                        Action = Actions.Get().Provider().Database().InsertCollectionInformation,
                        Data = new InsertCollectionInformationModel
                        {
                            CollectionDefinition = _componentContext.Storage.ReadFileFromInstallation(filename: collection)
                        }
                    };
                    APIResult insertResult = await componentContext.Actions.RunAction(insertReq);
                    if (!insertResult.Success)
                    {
                        return insertResult;
                    }
                }

                // Insert default media types
                // Resolve UserId: if provided as Guid use directly, if string try Guid.TryParse
                Guid userId = Guid.Empty;
                // A missing, null or unparsable Id leaves userId as Guid.Empty. For example, "abc"
                // fails TryParse and stays empty.
                if (user != null && user.TryGetValue("Id", out object? uidObj) && uidObj != null)
                {
                    if (uidObj is Guid g)
                        userId = g;
                    else if (Guid.TryParse(uidObj.ToString(), out var parsed))
                        userId = parsed;
                }

                // One InsertMultipleRecords request per collection, so all six media types go in
                // with a single call.
                foreach ((string collection, List<Dictionary<string, object>> data) in MediaInstallData)
                {
                    TalteRexComponentActionRequest insertDataReq = new()
                    {
                        Action = Actions.Get().Provider().Database().InsertMultipleRecords,
                        Data = new InsertMutipleRecordsModel
                        {
                            Collection = collection,
                            Data = data,
                            UserId = userId
                        }
                    };
                    APIResult insertResult = await componentContext.Actions.RunAction(insertDataReq);
                    if (!insertResult.Success)
                    {
                        return insertResult;
                    }
                }

                return SuccessCodes.Get().TalteRex().DATA_PHASE_COMPLETED.GetAPIResult();
            }

            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The listing comes from the plugin that GetProviderPlugin returns and is then passed through
    /// SanitizeDorravelUrls before it reaches the caller.
    /// </summary>
    public async Task<APIResult> GetMedia(dynamic obj)
    {
        APIResult result = await _componentContext.GetProviderPlugin().GetMedia(obj);
        return SanitizeDorravelUrls(result);
    }

    /// <summary>
    /// Failed results pass through unchanged. Rows are edited in place only when Data is exactly a
    /// List&lt;Dictionary&lt;string, object&gt;&gt;; any other shape is returned as it is. The
    /// source match is ordinal and so case-sensitive. A row whose MediaSource is
    /// "OBROVIK_PLUGIN_MEDIA_DORRAVEL" loses its URL, while the same text in lower case keeps it.
    /// </summary>
    private APIResult SanitizeDorravelUrls(APIResult result)
    {
        if (!result.Success)
            return result;

        if (result.Data is List<Dictionary<string, object>> rows)
        {
            foreach (var row in rows)
            {
                if (row.TryGetValue("MediaSource", out var source) &&
                    string.Equals(source?.ToString(), "OBROVIK_PLUGIN_MEDIA_DORRAVEL", StringComparison.Ordinal))
                {
                    row.Remove("URL");
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Returns new dictionaries, so the input rows keep Path, Data and URL, and only the copies
    /// lose them. Each copy that has an Id gets DownloadUrl built as origin + "/media/" + Id.
    /// </summary>
    private List<Dictionary<string, object>> CleanMediaRecords(List<Dictionary<string, object>> records)
    {
        HttpRequest? request = _httpContextAccessor.HttpContext?.Request;
        // An absent Origin header gives an empty string, which triggers the scheme and host
        // fallback. Without an HttpContext, origin stays null and Id 7 gives "/media/7".
        string? origin = request?.Headers["Origin"].ToString();
        if (string.IsNullOrEmpty(origin) && request != null)
            origin = $"{request.Scheme}://{request.Host}";

        return records.Select(row =>
        {
            Dictionary<string, object> copy = new(row);
            copy.Remove("Path");
            copy.Remove("Data");
            copy.Remove("URL");

            if (copy.TryGetValue("Id", out object? id))
                copy["DownloadUrl"] = $"{origin}/media/{id}";

            return copy;
        }).ToList();
    }

    /// <summary>
    /// The Data phase removes the collection information registered under this component's code.
    /// The Schema phase then drops the tables themselves. Both stop at the first failure, and
    /// exceptions become a GENERIC result.
    /// </summary>
    public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
    {
        try
        {
            // Media comes first and media types last, so a table is removed before the tables it
            // may reference.
            List<string> collections = new() { "OBROVIK_PROVIDER_MEDIA_MEDIA", "OBROVIK_PROVIDER_MEDIA_FOLDER_FAVORITES", "OBROVIK_PROVIDER_MEDIA_FOLDERS", "OBROVIK_PROVIDER_MEDIA_MEDIA_TYPES" };
            string code = GetCode();
            if (phase == OBROVIKUnInstallationPhase.PreUninstall)
            {
                return SuccessCodes.Get().TalteRex().PRE_UN_INSTALLED.GetAPIResult();
            }
            else if (phase == OBROVIKUnInstallationPhase.Data)
            {
                foreach (string collection in collections)
                {
                    TalteRexComponentActionRequest deleteCollectionReq = new()
                    {
                        Action = Actions.Get().Provider().Database().DeleteCollectionInformation,
                        Data = new DeleteCollectionInformationModel
                        {
                            Code = code,
                            CollectionName = collection
                        }
                    };
                    APIResult result = await componentContext.Actions.RunAction(deleteCollectionReq);
                    if (!result.Success)
                    {
                        return result;
                    }
                }
                return SuccessCodes.Get().TalteRex().DATA_UN_INSTALLED.GetAPIResult();
            }
            else if (phase == OBROVIKUnInstallationPhase.Schema)
            {
                foreach (string collection in collections)
                {
                    TalteRexComponentActionRequest deleteCollectionReq = new()
                    {
                        Action = Actions.Get().Provider().Database().DeleteCollection,
                        Data = new DeleteCollectionModel
                        {
                            Collection = collection,
                        }
                    };
                    APIResult result = await componentContext.Actions.RunAction(deleteCollectionReq);
                    if (!result.Success)
                    {
                        return result;
                    }
                }
                return SuccessCodes.Get().TalteRex().SCHEMA_UN_INSTALLED.GetAPIResult();
            }
            return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
        }
        catch (Exception ex)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
        }
    }

    /// <summary>
    /// With versions 0.0.7, 0.0.8 and 0.0.9, current 0.0.7 and no target, start is 1 and end is 2,
    /// so 0.0.8 and then 0.0.9 run. With current 0.0.9, start is 3, which is past end 2, so
    /// ALREADY_ON_TARGET_VERSION is returned. There is no catch here, so a version string that
    /// Version.Parse rejects throws out of this method.
    /// </summary>
    public override async Task<APIResult> InstallUpdate(IComponentContext componentContext, string? currentVersion = null, string? targetVersion = null)
    {

        // Sort versions so the queue is built in ascending order regardless of how
        // the versions file happens to be written.
        List<PackageVersion> versions = (await componentContext.GetVersions()).OrderBy(v => Version.Parse(v.Version)).ToList();

        // A null currentVersion starts at the first version. A known currentVersion starts at the
        // version after it, because that one is already applied. The lookup is exact text
        // comparison, not a Version comparison.
        int startVersionIndex = currentVersion == null ? 0 : (versions.FindIndex(v => v.Version == currentVersion) is int found && found >= 0 ? found + 1 : -1);
        // A target that is not listed gives -1, which the check below reports as
        // VERSION_NOT_FOUND.
        int endVersionIndex = targetVersion == null ? versions.Count - 1 : versions.FindIndex(v => v.Version == targetVersion);

        if (startVersionIndex == -1 || endVersionIndex == -1)
        {
            return ErrorCodes.Get().Core().VERSION_NOT_FOUND.GetAPIResult();
        }

        if (startVersionIndex > endVersionIndex)
        {
            return SuccessCodes.Get().Core().ALREADY_ON_TARGET_VERSION.GetAPIResult();
        }

        // The range includes the target. A failing script stops the loop, and versions already
        // applied remain applied.
        for (int i = startVersionIndex; i <= endVersionIndex; i++)
        {
            PackageVersion installUpdateData = versions[i];
            APIResult result = await RunInstallUpdateScript(componentContext, installUpdateData.Version);
            if (!result.Success)
            {
                return result;
            }
        }
        return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
    }
    /// <summary>
    /// Only 0.0.8 has steps; every other version succeeds without doing anything. Each step first
    /// checks what already exists, so running the script again skips work that is done.
    /// </summary>
    public async Task<APIResult> RunInstallUpdateScript(IComponentContext componentContext, string version)
    {
        if (version == "0.0.8")
        {
            // The folders table must exist before Color is added to it and before media gets a
            // foreign key to it.
            APIResult result = await CreateCollectionIfMissing(componentContext, "OBROVIK_PROVIDER_MEDIA_FOLDERS", "OBROVIK_PROVIDER_MEDIA_FOLDERS.json");
            if (!result.Success) return result;

            // Color is added even when the folders table already existed, so an older table
            // without the column gains it.
            result = await AddAttributeIfMissing(componentContext, "OBROVIK_PROVIDER_MEDIA_FOLDERS", new AttributeInfo
            {
                Name = "Color",
                Datatype = AttributeDataType.ShortText,
                IsRequired = false,
                IsUnique = false
            });
            if (!result.Success) return result;

            result = await CreateCollectionIfMissing(componentContext, "OBROVIK_PROVIDER_MEDIA_FOLDER_FAVORITES", "OBROVIK_PROVIDER_MEDIA_FOLDER_FAVORITES.json");
            if (!result.Success) return result;

            // FolderId is optional, so existing media rows stay valid with no folder.
            result = await AddAttributeIfMissing(componentContext, "OBROVIK_PROVIDER_MEDIA_MEDIA", new AttributeInfo
            {
                Name = "FolderId",
                Datatype = AttributeDataType.UniqueIdentifier,
                IsRequired = false,
                IsUnique = false,
                IsForeignKey = true,
                ForeignCollection = "OBROVIK_PROVIDER_MEDIA_FOLDERS",
                ForeignName = "Id"
            });
            if (!result.Success) return result;
        }

        return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
    }

    /// <summary>
    /// Collection names are compared case-insensitively. If the list comes back in a shape other
    /// than List&lt;string&gt;, the collection counts as missing and creation is attempted.
    /// Creation and registration read the same definition file, and the registration result is
    /// returned as the method's result.
    /// </summary>
    private static async Task<APIResult> CreateCollectionIfMissing(IComponentContext componentContext, string collection, string fileName)
    {
        APIResult listResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().GetCollectionsList,
            Data = new GetCollectionsListModel()
        });
        if (!listResult.Success) return listResult;

        if (listResult.Data is List<string> collections &&
            collections.Any(c => string.Equals(c, collection, StringComparison.OrdinalIgnoreCase)))
        {
            return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
        }

        APIResult ddlResult = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().CreateCollectionUsingDefinitionFileObject,
            Data = new CreateCollectionUsingDefinitionFileObjectModel
            {
                CollectionDefinition = componentContext.Storage.ReadFileFromInstallation(filename: fileName)
            }
        });
        if (!ddlResult.Success) return ddlResult;

        return await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().InsertCollectionInformation,
            Data = new InsertCollectionInformationModel
            {
                CollectionDefinition = componentContext.Storage.ReadFileFromInstallation(filename: fileName)
            }
        });
    }

    /// <summary>
    /// ATTRIBUTE_ALREADY_EXISTS is turned into success so that a repeated update passes. Any other
    /// failure, and any success, is returned unchanged.
    /// </summary>
    private static async Task<APIResult> AddAttributeIfMissing(IComponentContext componentContext, string collection, AttributeInfo attributeInfo)
    {
        APIResult result = await componentContext.Actions.RunAction(new TalteRexComponentActionRequest
        {
            Action = Actions.Get().Provider().Database().AddAttribute,
            Data = new AddAttributeModel
            {
                Collection = collection,
                AttributeInfo = attributeInfo
            }
        });

        if (!result.Success && result.ErrorCode == ErrorCodes.Get().Database().ATTRIBUTE_ALREADY_EXISTS.Code)
        {
            return SuccessCodes.Get().Core().VERSION_UPDATED.GetAPIResult();
        }

        return result;
    }

}
