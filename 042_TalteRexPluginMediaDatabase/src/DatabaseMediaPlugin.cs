/*
 * Keeps uploaded media as bytes inside the media record dictionary, so the record itself is the
 * storage. UploadFile copies the incoming record and adds the file bytes under "Data". Download
 * and GetMediaUrlById later read that same key, accept either byte[] or uint[], and return either
 * raw bytes with the "Name" value or a Base64 data URI. Lifecycle, configuration, delete and
 * storage-info calls only report success, because there is nothing external to set up or remove.
 */
using TalteRex.Abstractions.Core;
using TalteRex.Abstractions.Providers.Media;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace TalteRex.Plugin.Media.Database
{
    public class DatabaseMediaPlugin(IComponentContext componentContext) : TalteRexPluginBase, IMediaProviderPlugin
    {
        /// <summary>
        /// A null context fails at construction with InvalidOperationException rather than later.
        /// </summary>
        private readonly IComponentContext _componentContext = componentContext ?? throw new System.InvalidOperationException("ComponentContext must be provided via factory in DatabaseMediaPlugin");

        public override string GetCode()
        {
            return "OBROVIK_PLUGIN_MEDIA_DATABASE";
        }

        public override string GetProvider()
        {
            return "OBROVIK_PROVIDER_MEDIA";
        }

        public override void Load()
        {
            // Load only sets Status to the loaded result; there is no setup step that can fail.
            Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        /// <summary>
        /// Configuration values are neither read nor kept, so any dictionary, even an empty one,
        /// yields success.
        /// </summary>
        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object> user)
        {
            try
            {
                // For database storage, no special installation is needed
                // The database is the storage location
                return SuccessCodes.Get().TalteRex().COMPONENT_INSTALLED.GetAPIResult();
            }
            catch (System.Exception ex)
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
            catch (System.Exception ex)
            {
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult("Plugin call failed: " + ex.Message);
            }
        }

        #region Media Plugin Methods

        public async Task<APIResult> UploadFile(MediaUploadRequest request, Dictionary<string, object> mediaData)
        {
            // Copying leaves the caller's dictionary without "Data"; the returned copy carries
            // every original key plus the bytes.
            var resultMediaData = new Dictionary<string, object>(mediaData);
            
            // Extract file content from request and convert to byte[] for database storage
            if (request.FormFile == null)
            {
                // Returns before reading anything, so mediaData is untouched.
                return ErrorCodes.Get().Media().NO_FILE_PROVIDED.GetAPIResult();
            }

            // Convert IFormFile to byte[]
            using (var memoryStream = new MemoryStream())
            {
                // Reads the whole upload into memory, so the stored array is as large as the file.
                request.FormFile.CopyTo(memoryStream);
                memoryStream.Position = 0;
                byte[] fileContent = memoryStream.ToArray();
                // Download and GetMediaUrlById read this same key, and they take byte[] directly.
                resultMediaData["Data"] = fileContent;
            }

            return SuccessCodes.Get().Media().MEDIA_CREATED.GetAPIResult(resultMediaData);
        }

        public async Task<APIResult> Download(Dictionary<string, object> mediaData)
        {
            try
            {
                // Still returned as loaded when "Data" is null or of another type; in that case no
                // bytes or name are set on it.
                var result = new FileContentResult();
                
                // Convert database byte array/uint[] to bytes for client download
                if (mediaData["Data"] != null)
                {
                    // Exact type comparison, so only byte[] and uint[] are decoded.
                    if (typeof(byte[]) == mediaData["Data"].GetType())
                    {
                        // Encoding and then decoding yields a new array with the same content:
                        // {1,2,3} becomes "AQID" and then {1,2,3} again.
                        string base64String = System.Convert.ToBase64String(mediaData["Data"] as byte[] ?? []);
                        result.BytesResult = System.Convert.FromBase64String(base64String);
                        // A null Name value gives an empty string, while an absent Name key throws
                        // and is caught below.
                        result.FileName = mediaData["Name"]?.ToString() ?? "";
                    }
                    else if (typeof(uint[]) == mediaData["Data"].GetType())
                    {
                        // The uint[] form is turned into Base64 by DataHelper and then decoded
                        // into the bytes sent to the client.
                        string base64String = DataHelper.UintArrayToBase64((uint[])mediaData["Data"]);
                        result.BytesResult = System.Convert.FromBase64String(base64String);
                        result.FileName = mediaData["Name"]?.ToString() ?? "";
                    }
                }
                
                return SuccessCodes.Get().Media().MEDIA_LOADED.GetAPIResult(result);
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine($"[Error] {ex}");
                // Any failure, including an absent "Data" key, is logged and reported as not
                // found.
                return ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult();
            }
        }

        /// <summary>
        /// Always returns true, because the bytes live in the record and there is no separate file.
        /// </summary>
        public async Task<bool> DeleteFile(Dictionary<string, object> mediaData)
        {
            // No physical file to delete for database storage
            return true;
        }

        public async Task<APIResult> GetMediaStorageInfo()
        {
            // Database plugin has no storage directory
            return SuccessCodes.Get().Media().MEDIA_STORAGE_INFO_LOADED.GetAPIResult();
        }

        public Task<APIResult> GetMediaUrlById(Dictionary<string, object> mediaData)
        {
            // Checked first because the indexer below would throw on an absent key.
            if (mediaData == null || !mediaData.ContainsKey("Data"))
                return Task.FromResult(ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult());

            try
            {
                var data = mediaData["Data"];
                // Same byte[] and uint[] handling as Download; any other type maps to null.
                byte[]? bytes = data switch
                {
                    byte[] b => b,
                    uint[] u => System.Convert.FromBase64String(DataHelper.UintArrayToBase64(u)),
                    _ => null
                };

                // Empty content counts as not found, so no data URI without a payload is built.
                if (bytes == null || bytes.Length == 0)
                    return Task.FromResult(ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult());

                // A missing or null ContentType falls back to the generic binary type.
                var contentType = mediaData.GetValueOrDefault("ContentType")?.ToString() ?? "application/octet-stream";
                var base64 = System.Convert.ToBase64String(bytes);
                // For example, ContentType "image/png" with bytes {1,2,3} gives
                // "data:image/png;base64,AQID".
                var dataUri = $"data:{contentType};base64,{base64}";

                return Task.FromResult(SuccessCodes.Get().Media().DATA_LOADED.GetAPIResult(dataUri));
            }
            catch
            {
                // Invalid Base64 from the uint[] conversion, or any other error, returns not
                // found.
                return Task.FromResult(ErrorCodes.Get().Media().MEDIA_NOT_FOUND.GetAPIResult());
            }
        }

        #endregion
    }
}
