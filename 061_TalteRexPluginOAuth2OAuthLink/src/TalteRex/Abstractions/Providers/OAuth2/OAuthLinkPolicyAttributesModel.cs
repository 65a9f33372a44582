/*
 * Carries a mutable list of database query search items.
 */
using System.Collections.Generic;
using TalteRex.Abstractions.Providers.Database;

namespace TalteRex.Abstractions.Providers.OAuth2;

public class OAuthLinkPolicyAttributesModel {
    /// <summary>
    /// Starts empty, not null, though the public setter can replace it.
    /// </summary>
    public List<DatabaseQuerySearchItem> Parameters { get; set; } = new List<DatabaseQuerySearchItem>();
}
