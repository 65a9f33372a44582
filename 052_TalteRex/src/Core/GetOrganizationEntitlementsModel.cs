/*
 * Carries an optional organization id for requesting its entitlements.
 */
namespace TalteRex.Core;

public class GetOrganizationEntitlementsModel
{
    public Guid? OrganizationId { get; set; }
}
