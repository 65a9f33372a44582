/*
 * Request shapes for the assistant chat, which sends a project id with an ordered list of role and
 * content messages, and for media: uploading from a URL or base64 content, listing video studio
 * renders, and importing one render by id.
 */
using System.Collections.Generic;

namespace TalteRex.App.AdsManager.Models
{
    public class AssistantChatModel
    {
        public string? ProjectId { get; set; }
        public List<AssistantChatMessage>? Messages { get; set; }
    }

    public class AssistantChatMessage
    {
        public string? Role { get; set; }
        public string? Content { get; set; }
    }

    public class UploadMediaModel
    {
        public string? ProjectId { get; set; }
        public string? Url { get; set; }
        /// <summary>
        /// Url and ContentBase64 are both optional, and this shape does not enforce that exactly
        /// one is given.
        /// </summary>
        public string? ContentBase64 { get; set; }
        public string? MediaId { get; set; }
        public string? FileName { get; set; }
    }

    public class ListVideoStudioRendersModel
    {
        public string? ProjectId { get; set; }
        public string? StudioProjectId { get; set; }
    }

    public class ImportVideoStudioRenderModel
    {
        public string? ProjectId { get; set; }
        public string? RenderId { get; set; }
        public string? FileName { get; set; }
    }
}
