/*
 * Request to migrate organizations onto a plan with a credit amount. DryRun stays true unless
 * explicitly cleared.
 */
namespace TalteRex.App.Digital.Wallet.Models;

public class MigrateOrganizationsModel
{
    public string Plan { get; set; }
    public decimal Credits { get; set; }
    public bool DryRun { get; set; } = true;
    public List<Guid>? Exempt { get; set; }
}
