/*
 * Request carrying only the plan value an organization should move to.
 */
namespace TalteRex.App.Digital.Wallet.Models;

public class ChangeOrganizationPlanModel
{
    public string Plan { get; set; }
}
