/*
 * Request shapes for the wallet admin actions: listing and partially updating wallets, wallet
 * items and their payment gateway mappings, listing a store catalog by wallet code and platform,
 * and deleting by id. The list filters default ActiveOnly to true, so a new filter selects active
 * rows unless a caller sets it otherwise.
 */
namespace TalteRex.App.Digital.Wallet.Models;

public class ListWalletsModel
{
    public bool? ActiveOnly { get; set; } = true;
}

public class UpsertWalletModel
{
    public Guid? Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// A new instance holds true and 0 rather than null, and the wallet update skips only nulls, so
    /// these values are written unless they are set to null.
    /// </summary>
    public bool? IsActive { get; set; } = true;
    public int? SortOrder { get; set; } = 0;
}

public class ListWalletItemsModel
{
    public string WalletCode { get; set; } = "";
    public bool? ActiveOnly { get; set; } = true;
}

public class UpsertWalletItemModel
{
    public Guid? Id { get; set; }
    public string WalletCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Sku { get; set; }
    /// <summary>
    /// Not nullable; the item update treats 0 or less as not supplied.
    /// </summary>
    public decimal ValueAmount { get; set; }
    public bool? IsActive { get; set; } = true;
    public int? SortOrder { get; set; } = 0;
}

public class ListWalletItemPaymentGatewaysModel
{
    public Guid? WalletItemId { get; set; }
    public bool? ActiveOnly { get; set; } = true;
}

public class UpsertWalletItemPaymentGatewayModel
{
    public Guid? Id { get; set; }
    public Guid? WalletItemId { get; set; }
    public string? GatewayName { get; set; }
    /// <summary>
    /// The default is empty, which the gateway update treats as not supplied.
    /// </summary>
    public string ExternalProductId { get; set; } = "";
    public List<string>? AllowedPlatforms { get; set; }
    public Dictionary<string, string>? ExternalPriceMapping { get; set; }
    public bool? IsActive { get; set; } = true;
}

public class ListStoreCatalogModel
{
    public string WalletCode { get; set; } = "";
    public string? Platform { get; set; }
}

public class DeleteByIdModel
{
    public Guid? Id { get; set; }
}
