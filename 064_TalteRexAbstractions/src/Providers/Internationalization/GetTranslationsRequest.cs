/*
 * Carries an optional filter text and paging values; both ints default to zero.
 */
namespace TalteRex.Abstractions.Providers.Internationalization;

public class GetTranslationsRequest
{
    public string? FilterText { get; set; }
    public int PageSize { get; set; }

    public int Page { get; set; }
}
