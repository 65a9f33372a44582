/*
 * Request model that carries only the Guid of the brand logo to fetch.
 */
namespace TalteRex.Abstractions.Providers.Branding;

public class GetBrandLogoByIdModel
{
    public Guid Id { get; set; }
}
