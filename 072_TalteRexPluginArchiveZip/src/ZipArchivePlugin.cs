/*
 * Implements the ZIP archive provider. It zips a directory into a configured output folder, and it
 * extracts ZIP bytes taken from a file path, a URL, a byte array or a media record into a "zips"
 * subfolder of component storage. The three Extract methods share one validation order and one
 * storage call. ExtractUsingStorage looks up a media record through a database action and forwards
 * to ExtractByUrl or ExtractByBytes, depending on where that media is kept. Load and CreateArchive
 * both read the output directory setting from the component configuration, and each archive
 * operation turns exceptions into an APIResult.
 */
using System.Net.Http;
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Archive;
using Microsoft.AspNetCore.Http;
using System.IO.Compression;
using TalteRex.Abstractions.Providers.Database;
using System.Linq;
using TalteRex.Plugin.Archive.Zip.Extensions;
namespace TalteRex.Plugin.Archive.Zip;
public class ZipArchivePlugin : TalteRexPluginBase, IArchiveProviderPlugin
{
    /// <summary>
    /// Used only by ExtractUsingStorage to read per-request policy conditions. The null-conditional
    /// access there tolerates a missing accessor or no current request.
    /// </summary>
    private IHttpContextAccessor _httpContextAccessor;
    private readonly IComponentContext _componentContext;
    public override string GetCode()
    {
        return "OBROVIK_PLUGIN_ARCHIVE_ZIP";
    }
    public override string GetProvider()
    {
        return "OBROVIK_PROVIDER_ARCHIVE";
    }
    public override void Load()
    {
        bool loaded = true;
        
        // Loaded means only that the output directory setting exists and is not blank. The
        // directory itself is neither checked nor created here; CreateArchive does that when it
        // runs.
        string? outputPath = _componentContext.Config.GetConfig(GetCode(), OBROVIKConfiguration.Get().Plugin().ZipArchive().OutputDirectory).GetAwaiter().GetResult()?.ToString();
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            loaded = false;
        }

        Status = loaded ? SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult() : ErrorCodes.Get().TalteRex().COMPONENT_NOT_LOADED.GetAPIResult();
    }
    /// <summary>
    /// Reports success for any dictionary without storing anything. The output directory is still
    /// read through GetConfig.
    /// </summary>
    public override APIResult SaveConfiguration(Dictionary<string, object> configs)
    {
        return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
    }
    /// <summary>
    /// No phase has an installation step, so the method returns COMPONENT_INSTALLED.
    /// </summary>
    public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user)
    {
        try
        {
            return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
        }
        catch (System.Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }

    public ZipArchivePlugin(IComponentContext componentContext, IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
        // A null context fails construction at once, because Load and every archive operation read
        // configuration or storage through it.
        _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in ZipArchivePlugin");
    }
    public APIResult CreateArchive(ArchiveCreateRequestModel request)
    {
        try
        {
            string source = request.Path;
            string destinationFileName = request.FileName;
            
            // Path is checked before FileName, so a request missing both gets
            // ARCHIVE_PATH_CANNOT_BE_NULL_OR_EMPTY.
            if (string.IsNullOrWhiteSpace(request.Path))
            {
                return ErrorCodes.Get().ZipArchive().ARCHIVE_PATH_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
            }
            if (string.IsNullOrWhiteSpace(request.FileName))
            {
                return ErrorCodes.Get().ZipArchive().DESTINATION_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
            }
            // The extension is added only when ".zip" is absent. For example, "backup" becomes
            // "backup.zip", while "backup.zip" is left unchanged.
            if (!destinationFileName.Contains(".zip"))
            {
                destinationFileName += ".zip";
            }
            
            // The setting is read fresh on every call rather than reusing the value seen in Load.
            string? outputDirectory = _componentContext.Config.GetConfig(GetCode(), OBROVIKConfiguration.Get().Plugin().ZipArchive().OutputDirectory).GetAwaiter().GetResult()?.ToString();
            
            // Creates the output folder when it is missing, so ZipFile has somewhere to write the
            // archive.
            if (!System.IO.Directory.Exists(outputDirectory))
            {
                System.IO.Directory.CreateDirectory(outputDirectory);
            }
            
            
            string outputPath = Path.Combine(outputDirectory, destinationFileName);
            // ZipFile.CreateFromDirectory throws if outputPath already exists or source is not an
            // existing directory. Those exceptions fall to the generic catch and come back as
            // GENERIC with the exception message.
            ZipFile.CreateFromDirectory(source, outputPath);

            // The success result carries the archive's full path. For example, directory
            // "/data/out" and name "backup" give "/data/out/backup.zip".
            return SuccessCodes.Get().ZipArchive().ZIP_CREATED_SUCCESSFULLY.GetAPIResult(outputPath);
        }
        catch (TalteRexException e)
        {
            // Framework exceptions keep their own code, and any other exception becomes GENERIC
            // with its message. All the archive methods below follow the same pattern.
            return e.GetAPIResult();
        }
        catch (System.Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }
    public async Task<APIResult> ExtractByPath(ArchiveExtractRequestModel request)
    {
        try
        {
            // Checks run in a fixed order: ArchivePath first, then OutputPathName, then the
            // prefix. Only the first failure is reported.
            if (string.IsNullOrWhiteSpace(request.ArchivePath))
            {
                return ErrorCodes.Get().ZipArchive().ARCHIVE_PATH_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
            }
            if (string.IsNullOrWhiteSpace(request.OutputPathName))
            {
                return ErrorCodes.Get().ZipArchive().OUTPUT_PATH_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
            }


            // A missing prefix is allowed. A set value must be one of the three listed members;
            // otherwise INVALID_OUTPUT_PATH_PREFIX is returned before any file is read.
            if (request.OutputPathPrefix.HasValue && request.OutputPathPrefix != OutputPathPrefix.TemporaryDirectory && request.OutputPathPrefix != OutputPathPrefix.WebsiteRoot && request.OutputPathPrefix != OutputPathPrefix.WorkingDirectory)
            {
                return ErrorCodes.Get().ZipArchive().INVALID_OUTPUT_PATH_PREFIX.GetAPIResult();
            }


            // The whole archive is read into memory because the storage extractor takes bytes, not
            // a path. A missing file throws here and comes back as GENERIC.
            byte[] zipBytes = await File.ReadAllBytesAsync(request.ArchivePath);
            // The extraction target is relative to storage: OutputPathName "site" gives
            // "zips/site" ("zips\site" on Windows). OverwriteFiles selects
            // FileWriteMode.Overwrite; otherwise Append is used.
            string subFolder = Path.Combine("zips", request.OutputPathName);

            // Extract using ComponentContext
            bool result = await _componentContext.Storage.ExtractZipInStorgae(subFolder, zipBytes, request.OverwriteFiles ? FileWriteMode.Overwrite : FileWriteMode.Append);
            // A false result from storage, as opposed to an exception, maps to
            // ZIP_EXTRACTION_FAILED.
            if (!result)
            {
                return ErrorCodes.Get().ZipArchive().ZIP_EXTRACTION_FAILED.GetAPIResult();
            }

            return SuccessCodes.Get().ZipArchive().ZIP_EXTRACTED_SUCCESSFULLY.GetAPIResult();
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (System.Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }
    public async Task<APIResult> ExtractByUrl(ArchiveExtractRequestModel request)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(request.Url))
            {
                // The field name is passed to GetAPIResult here and in the next check, which
                // ExtractByPath does not do.
                return ErrorCodes.Get().ZipArchive().URL_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult("Url");
            }
            if (string.IsNullOrWhiteSpace(request.OutputPathName))
            {
                return ErrorCodes.Get().ZipArchive().OUTPUT_PATH_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult("OutputPathName");
            }
            if (request.OutputPathPrefix.HasValue && request.OutputPathPrefix != OutputPathPrefix.TemporaryDirectory && request.OutputPathPrefix != OutputPathPrefix.WebsiteRoot && request.OutputPathPrefix != OutputPathPrefix.WorkingDirectory)
            {
                return ErrorCodes.Get().ZipArchive().INVALID_OUTPUT_PATH_PREFIX.GetAPIResult();
            }
            HttpClient httpClient = new HttpClient();
            // Downloads the whole response body into memory. GetByteArrayAsync throws on a
            // non-success status or a network failure, which comes back as GENERIC.
            byte[] zipBytes = await httpClient.GetByteArrayAsync(request.Url);


            // From here on the flow is the same as in ExtractByPath.
            string subFolder = Path.Combine("zips", request.OutputPathName);
            bool result = await _componentContext.Storage.ExtractZipInStorgae(subFolder, zipBytes, request.OverwriteFiles ? FileWriteMode.Overwrite : FileWriteMode.Append);
            if (!result)
            {
                return ErrorCodes.Get().ZipArchive().ZIP_EXTRACTION_FAILED.GetAPIResult();
            }
            return SuccessCodes.Get().ZipArchive().ZIP_EXTRACTED_SUCCESSFULLY.GetAPIResult();
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (System.Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }


    public async Task<APIResult> ExtractByBytes(ArchiveExtractRequestModel request)
    {
        try
        {
            // Only null is tested at this step. The output name and prefix checks that follow run
            // in the same order as in the other extract methods.
            if (request.Bytes == null)
            {
                return ErrorCodes.Get().ZipArchive().BYTES_ARRAY_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult("Bytes");
            }
            if (string.IsNullOrWhiteSpace(request.OutputPathName))
            {
                return ErrorCodes.Get().ZipArchive().OUTPUT_PATH_CANNOT_BE_NULL_OR_EMPTY.GetAPIResult();
            }
            if (request.OutputPathPrefix.HasValue && request.OutputPathPrefix != OutputPathPrefix.TemporaryDirectory && request.OutputPathPrefix != OutputPathPrefix.WebsiteRoot && request.OutputPathPrefix != OutputPathPrefix.WorkingDirectory)
            {
                return ErrorCodes.Get().ZipArchive().INVALID_OUTPUT_PATH_PREFIX.GetAPIResult();
            }
            string subFolder = Path.Combine("zips", request.OutputPathName);
            bool result = await _componentContext.Storage.ExtractZipInStorgae(subFolder, request.Bytes, request.OverwriteFiles ? FileWriteMode.Overwrite : FileWriteMode.Append);
            if (!result)
            {
                return ErrorCodes.Get().ZipArchive().ZIP_EXTRACTION_FAILED.GetAPIResult();
            }
            return SuccessCodes.Get().ZipArchive().ZIP_EXTRACTED_SUCCESSFULLY.GetAPIResult();
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (System.Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
    }


    public async Task<APIResult> ExtractUsingStorage(Guid? mediaId, ArchiveExtractRequestModel request)
    {
        try
        {

            // The first filter matches the record Id. A null mediaId is searched as Guid.Empty
            // instead of being rejected.
            List<DatabaseQuerySearchItem> parameters = new List<DatabaseQuerySearchItem>
            {
                new()
                {
                    Name = "Id",
                    Value = mediaId ?? Guid.Empty,
                    CaseSensitive = false,
                    Condition = AttributeCondition.Equal
                }
            };

            // Policy conditions stored on the current request narrow the query: each key/value
            // pair becomes an extra case-insensitive equality filter, so a record must match all
            // of them as well as the Id. If there is no HttpContext, or the item is not a
            // Dictionary<string, object>, only the Id filter applies.
            object? policyConditionsObj = _httpContextAccessor?.HttpContext?.Items["PolicyConditions"];
            Dictionary<string, object>? policyConditions = policyConditionsObj as Dictionary<string, object>;
            if (policyConditions != null && policyConditions?.Count > 0)
            {
                foreach (var condition in policyConditions)
                {
                    parameters.Add(new()
                    {
                        Name = condition.Key,
                        Value = condition.Value,
                        Condition = AttributeCondition.Equal,
                        CaseSensitive = false
                    });
                }
            }

            var actionRequest = new TalteRexComponentActionRequest
            {
                Action = Actions.Get().Provider().Database().GetRecords,
                Data = new GetRecordsModel
                {
                    Collection = "OBROVIK_PROVIDER_MEDIA_MEDIA",
                    Parameters = parameters
                },

            };
            // Runs the database GetRecords action and casts its Data to a list of row
            // dictionaries. Only the first row is used, so duplicate matches resolve to whichever
            // row comes first.
            var mediaResult = await _componentContext.Actions.RunAction(actionRequest);
            var media = ((List<Dictionary<string, object>>)mediaResult.Data).FirstOrDefault();
            if (media != null)
            {
                // MediaSource decides where the archive bytes come from: a URL for bunny media,
                // the Data column for database media, or storage for file media. Each branch
                // builds a new request with the caller's OutputPathName and OutputPathPrefix plus
                // the located source.
                string? storageSource = media["MediaSource"]?.ToString();
                if (storageSource == "OBROVIK_PLUGIN_MEDIA_BUNNY")
                {
                    // If ToString yields null, the empty string passed on is rejected by
                    // ExtractByUrl with URL_CANNOT_BE_NULL_OR_EMPTY.
                    string? url = media["URL"].ToString();
                    return await ExtractByUrl(new ArchiveExtractRequestModel { OutputPathName = request.OutputPathName, OutputPathPrefix = request.OutputPathPrefix, Url = url ?? "" });
                }
                else if (storageSource == "OBROVIK_PLUGIN_MEDIA_DATABASE")
                {
                    // The cast requires the Data column to already hold a byte array. Any other
                    // type throws, and the result is GENERIC.
                    byte[] storageBytes = (byte[])media["Data"];
                    return await ExtractByBytes(new ArchiveExtractRequestModel { OutputPathName = request.OutputPathName, OutputPathPrefix = request.OutputPathPrefix, Bytes = storageBytes });

                }
                else if (storageSource == "OBROVIK_PLUGIN_MEDIA_FILE")
                {
                    // Reads the file from the "media" area of storage using the record's Path,
                    // with the source name as the first argument. A null result is then rejected
                    // by ExtractByBytes.
                    byte[]? fileBytes = await _componentContext.Storage.ReadFileFromStorage(storageSource, "media", media["Path"]?.ToString() ?? "");
                    return await ExtractByBytes(new ArchiveExtractRequestModel { OutputPathName = request.OutputPathName, OutputPathPrefix = request.OutputPathPrefix, Bytes = fileBytes });
                }
                else if (storageSource == "OBROVIK_PLUGIN_STORAGE_S3")
                {
                    throw new NotImplementedException();
                }
            }
            else
            {
                // A missing record is reported with a success code, not an error.
                return SuccessCodes.Get().ZipArchive().NO_STORAGE_FOUND.GetAPIResult();
            }
        }
        catch (TalteRexException e)
        {
            return e.GetAPIResult();
        }
        catch (System.Exception e)
        {
            return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(e.Message);
        }
        // Reached only when a record exists but its MediaSource matches none of the branches
        // above.
        return ErrorCodes.Get().ZipArchive().EXTRACTION_FAILED.GetAPIResult();
    }
}
