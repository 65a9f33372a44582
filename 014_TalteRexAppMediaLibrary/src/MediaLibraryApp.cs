/*
 * Adds a media library component to the workspace by deriving from TalteRexAppBase and
 * implementing IMediaLibraryApp. The constructor stores the supplied component context, and each
 * overridden lifecycle method returns a fixed result built from the shared success and error code
 * registries, without reading its arguments.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TalteRex.Abstractions.Core;
using TalteRex.App.MediaLibrary.Interfaces;

namespace TalteRex.App.MediaLibrary
{
    public class MediaLibraryApp : TalteRexAppBase, IMediaLibraryApp
    {
        private readonly IComponentContext _componentContext;

        public override string GetCode()
        {
            return "OBROVIK_APP_MEDIA_LIBRARY";
        }

        public override void Load()
        {
            // Load records its outcome in the inherited Status property instead of returning it.
            Status = SuccessCodes.Get().TalteRex().COMPONENT_LOADED.GetAPIResult();
        }

        public override APIResult SaveConfiguration(Dictionary<string, object> configs)
        {
            // The configs dictionary is never read, so null, empty or full input all give the same
            // result.
            return SuccessCodes.Get().Core().CONFIGURATION_SET_SUCCESSFULLY.GetAPIResult();
        }

        /// <summary>
        /// The phase, context and user arguments are ignored, and with no await the returned task
        /// is already complete.
        /// </summary>
        public override async Task<APIResult> Install(OBROVIKInstallationPhase phase, IComponentContext componentContext, Dictionary<string, object>? user)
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
                // Unlike Install, the error message here is prefixed with "Plugin call failed:".
                return ErrorCodes.Get().Generic().GENERIC.GetAPIResult($"Plugin call failed: {ex.Message}");
            }
        }

        public MediaLibraryApp(IComponentContext componentContext)
        {
            // A null context stops construction with an InvalidOperationException naming this
            // class.
            _componentContext = componentContext ?? throw new InvalidOperationException($"ComponentContext must be provided via factory in {nameof(MediaLibraryApp)}");
        }
    }
}
