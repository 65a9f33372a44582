/*
 * Defines the internationalization provider's success codes for loaded translations, data and user
 * locale, and for updated or deleted translations. Each pairs a short code with a prefixed message
 * key and the Internationalization type, and the extension returns them as
 * sc.Internationalization() on SuccessCodes.
 */
namespace TalteRex.Abstractions.Providers.Internationalization;

using TalteRex.Abstractions.Core;

/// <summary>
/// The fields are readonly, so a holder's codes cannot be reassigned, and each new holder
/// constructs its own SuccessCode objects.
/// </summary>
public class InternationalizationSuccessCodes
{
    public readonly SuccessCode TRANSLATIONS_LOADED = new(){
        Code = "TRANSLATIONS_LOADED",
        Message = "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS_LOADED",
        Type = "Internationalization"
    };
    public readonly SuccessCode DATA_LOADED = new(){
        Code = "DATA_LOADED",
        Message = "OBROVIK_PROVIDER_INTERNATIONALIZATION_DATA_LOADED",
        Type = "Internationalization"
    };
    public readonly SuccessCode TRANSLATIONS_UPDATED = new(){
        Code = "TRANSLATIONS_UPDATED",
        Message = "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS_UPDATED",
        Type = "Internationalization"
    };
    public readonly SuccessCode TRANSLATIONS_DELETED = new(){
        Code = "TRANSLATIONS_DELETED",
        Message = "OBROVIK_PROVIDER_INTERNATIONALIZATION_TRANSLATIONS_DELETED",
        Type = "Internationalization"
    };
    public readonly SuccessCode USER_LOCALE_LOADED = new(){
        Code = "USER_LOCALE_LOADED",
        Message = "OBROVIK_PROVIDER_INTERNATIONALIZATION_USER_LOCALE_LOADED",
        Type = "Internationalization"
    };
}
    
public static class InternationalizationSuccessCodeExtension
{
    public static InternationalizationSuccessCodes Internationalization(this SuccessCodes sc)
    {
        return new InternationalizationSuccessCodes();
    }
}
