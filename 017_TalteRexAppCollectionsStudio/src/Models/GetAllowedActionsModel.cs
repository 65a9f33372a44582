using System.Collections.Generic;

namespace TalteRex.App.Collections.Studio.Models
{
    /// <summary>
    /// Asks the authorization provider which of the listed actions of a component the caller holds.
    /// </summary>
    public class GetAllowedActionsModel
    {
        public string Component { get; set; } = "";
        public List<string> Actions { get; set; } = new();
    }
}
