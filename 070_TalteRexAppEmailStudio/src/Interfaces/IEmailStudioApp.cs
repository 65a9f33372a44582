using TalteRex.Abstractions.Core;

namespace TalteRex.App.EmailStudio.Interfaces
{
    /// <summary>
    /// Interface for EmailStudio app component
    /// Defines the methods that need to be implemented using TalteRexAppBase
    /// </summary>
    public interface IEmailStudioApp
    {
        Task<APIResult> SendContactMessage(object obj);
    }
}
