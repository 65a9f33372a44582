/*
 * Request shapes for the auto top-up setting, buying organization credits from a price, and
 * replacing the full list of members included in a plan.
 */
namespace TalteRex.App.Digital.Wallet;

public class SetAutoTopUpModel {
    // Omit to disable. Set to enable auto-topup mode.
    public bool Enabled { get; set; } = false;
    // PriceId of the credit package price to use for auto top-up charges.
    public string? PriceId { get; set; }
}

public class BuyOrganizationCreditsModel {
    public string? PriceId { get; set; }
}

public class SetIncludedMembersModel {
    /// <summary>Full list of user IDs to include in the plan.</summary>
    public List<Guid>? Members { get; set; }
}
