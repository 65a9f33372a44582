/*
 * Carries an optional locale string for the user locale lookup.
 */
namespace TalteRex.Abstractions.Providers.Internationalization;

public class GetUserLocaleModel
{
    public string? Locale { get; set; }
}
