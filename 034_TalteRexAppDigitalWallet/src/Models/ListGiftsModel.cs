/*
 * Filter for listing gifts, optionally by trigger. ActiveOnly starts true.
 */
namespace TalteRex.App.Digital.Wallet.Models;

public class ListGiftsModel
{
    public string? Trigger { get; set; }
    public bool? ActiveOnly { get; set; } = true;
}
