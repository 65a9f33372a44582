/*
 * A request naming the logo to fetch by Guid, used by the GetBrandLogoById action.
 */
namespace TalteRex.Abstractions.Providers.Branding;

public class GetBrandLogoByIdModel
{
    public Guid Id { get; set; }
}
