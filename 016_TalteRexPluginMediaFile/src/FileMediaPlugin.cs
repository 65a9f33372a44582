/*
 * Stores media uploads as files in the platform's "media" storage location and serves them back.
 * An upload is buffered in memory and saved under a GUID-prefixed name, and that name is written
 * into a copy of the caller's metadata under "Path". The download, delete and data-link methods
 * read the same "Path" entry to find the file. All storage goes through the storage service of the
 * component context given to the constructor, and most failures come back as API result codes
 * rather than exceptions.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Media;
using TalteRex.Plugin.Media.File.Extensions;
using TalteRex.Plugin.Media.File.Constants;

namespace TalteRex.Plugin.Media.File
{
    /// <summary>
    /// Combines the plugin lifecycle with the media-provider calls; it keeps no per-file state, so
    /// each media call depends only on the metadata dictionary it receives.
    /// </summary>
    public class FileMediaPlugin : TalteRexPluginBase, IMediaProviderPlugin
    {
        private readonly IHWSEntitlements _obrovikEntitlements;
        private readonly IComponentContext _componentContext;

        public override string GetCode()
        {
            return "OBROVIK_PLUGIN_MEDIA_FILE";
        }

        public override string GetProvider()
        {
            return "OBROVIK_PROVIDER_MEDIA";
        }

        public override void Load()
        {
            // Loading prepares nothing; it only sets Status to the loaded code.
            Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        public override APIResult SaveConfiguration(Dictionary<string, object?> configs)
        {
            // Configuration values are ignored, and any input, including an empty dictionary,
            // returns success.
            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        /// <summary>
        /// Every phase returns the installed code; neither the context nor the user dictionary is
        /// read.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object?> user)
        {
            try
            {
                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        public override async Task<APIResult> UnInstall(OBROVIKUnInstallationPhase phase, IComponentContext componentContext)
        {
            try
            {
                return SuccessCodes.Get().TalteRex().COMPONENT_UNINSTALLED.GetAPIResult();
            }
            catch (Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Both dependencies are required; a null argument throws InvalidOperationException, so
        /// construction fails before any storage call can happen.
        /// </summary>
        public FileMediaPlugin(IComponentContext componentContext, IHWSEntitlements obrovikEntitlements)
        {
            _componentContext = componentContext ?? throw new InvalidOperationException("ComponentContext must be provided via factory in FileMediaPlugin");
            _obrovikEntitlements = obrovikEntitlements ?? throw new InvalidOperationException("OBROVIK Entitlments must be provided via factory in FileMediaPlugin");
        }

        public async Task<APIResult> UploadFile(MediaUploadRequest request, Dictionary<string, object?> mediaData)
        {
            try
            {
                if (request.FormFile == null)
                {
                    return ErrorCodes.Get().Media().NO_FILE_PROVIDED.GetAPIResult();
                }

                // The copy leaves the caller's dictionary unchanged; the result carries the copy
                // with every original key kept and "Path" added or replaced.
                Dictionary<string, object?> updatedMediaData = new Dictionary<string, object?>(mediaData);

                string storageUid = Guid.NewGuid().ToString();
                // Path.GetFileName drops any directory part, so "photos/cat.png" is stored as
                // "<guid>_cat.png", and the GUID keeps two uploads named cat.png from sharing a
                // file.
                string filePath = storageUid + "_" + Path.GetFileName(request.FileName);

                byte[] bytes;
                // The whole upload is held in memory before saving, so memory use grows with file
                // size.
                using (var ms = new MemoryStream())
                {
                    await request.FormFile.CopyToAsync(ms);
                    bytes = ms.ToArray();
                }

                // Overwrite only matters if the name already exists, which the fresh GUID prefix
                // makes practically impossible.
                bool Saved = await _componentContext.Storage.SaveFileInStorage(
                    subfolder: "media",
                    filename: filePath,
                    bytes: bytes,
                    fileWriteMode: FileWriteMode.Overwrite
                );

                if (!Saved)
                {
                    return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Saving the file to storage failed.");
                }

                // This relative name inside "media" is the key that Download, DeleteFile and
                // GetMediaUrlById use to locate the file.
                updatedMediaData["Path"] = filePath;

                return SuccessCodes.Get().Media().MEDIA_CREATED.GetAPIResult(updatedMediaData);
            }
            catch (Exception ex)
            {
                // Any exception, whether from reading the upload stream or from storage, becomes a
                // GENERIC result carrying the exception message.
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult(ex.Message);
            }
        }

        public async Task<APIResult> Download(Dictionary<string, object?> mediaData)
        {
            try
            {
                FileContentResult fileContentResult = new FileContentResult();
                // The indexer throws KeyNotFoundException when "Path" is absent, and the catch
                // turns that into MEDIA_NOT_FOUND; a null value becomes "".
                string filePath = mediaData["Path"]?.ToString() ?? "";

                if (!string.IsNullOrWhiteSpace(filePath))
                {
                    byte[]? bytes = await _componentContext.Storage.ReadFileFromStorage(code: GetCode(), subfolder: "media", filename: filePath);
                    if (bytes == null)
                    {
                        return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult();
                    }
                    fileContentResult.BytesResult = bytes;
                    // The download name comes from the "Name" entry, not from the GUID-prefixed
                    // stored name; a missing "Name" key throws and is handled like a missing path.
                    fileContentResult.FileName = mediaData["Name"]?.ToString() ?? "";
                }
                else
                {
                    return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult();
                }

                return SuccessCodes.Get().Media().MEDIA_LOADED.GetAPIResult(fileContentResult);
            }
            catch (Exception ex)
            {
                // The exception is written to the console, and every cause is reported to the
                // caller as MEDIA_NOT_FOUND.
                Console.WriteLine($"[Error] {ex}");
                return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult();
            }
        }

        public async Task<bool> DeleteFile(Dictionary<string, object?> mediaData)
        {
            string filePath = (string)mediaData["Path"]!;

            try
            {
                // True means only that the storage call returned without throwing; any exception
                // it raises gives false.
                await _componentContext.Storage.DeleteFileFromStorage(subfolder: "media", filename: filePath);
                return true;
            }
            catch (Exception ex)
            {
                // return false as delete has failed
                return false;
            }
        }

        public async Task<APIResult> GetMediaStorageInfo()
        {
            // No try here, so a storage exception reaches the caller.
            StorageInfo storageInfo = await _componentContext.Storage.GetStorageInfo();
            return SuccessCodes.Get().Media().MEDIA_STORAGE_INFO_LOADED.GetAPIResult(storageInfo);
        }

        public async Task<APIResult> GetMediaUrlById(Dictionary<string, object?>? mediaData)
        {
            if (mediaData == null) { return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult(); }

            // GetValueOrDefault returns null for missing keys instead of throwing, so absent
            // entries reach the checks below.
            string? filePath = mediaData.GetValueOrDefault("Path")?.ToString();
            string? contentType = mediaData.GetValueOrDefault("ContentType")?.ToString();

            if (string.IsNullOrWhiteSpace(filePath)) { return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult(); }

            try
            {
                // 1. Read the file from storage
                byte[]? bytes = await _componentContext.Storage.ReadFileFromStorage(
                    code: GetCode(),
                    subfolder: "media",
                    filename: filePath
                );

                if (bytes == null)
                {
                    return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult();
                }

                // 2. Convert file bytes to Base64
                string base64 = Convert.ToBase64String(bytes!);

                // 3. Fall back to a default MIME type
                if (string.IsNullOrWhiteSpace(contentType))
                {
                    contentType = "application/octet-stream"; // fallback
                }

                // 4. Build Data URL
                string dataUrl = $"data:{contentType};base64,{base64}";

                // For contentType "image/png" and bytes 00 01 02 the result is
                // "data:image/png;base64,AAEC"; Base64 adds about a third to the size, so the
                // whole file sits in this one string.
                return SuccessCodes.Get().Media().DATA_LOADED.GetAPIResult(dataUrl);
            }
            catch
            {
                // Every failure, including storage exceptions, is reported as MEDIA_NOT_FOUND.
                return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult();
            }
        }
    }
}
