/*
 * Defines the internationalization provider's error codes for missing data, labels and locales,
 * for a duplicate label, and for a user locale that is not loaded. Each ErrorCode pairs a short
 * code with a message key made from the provider prefix and the same name, tagged with the
 * Internationalization type. The extension exposes them as ec.Internationalization() on ErrorCodes
 * and builds a new holder on every call.
 */
namespace TalteRex.Abstractions.Providers.Internationalization;

using TalteRex.Abstractions.Core;

public class InternationalizationErrorCodes
{
    public readonly ErrorCode DATA_CANNOT_BE_NULL = new(){
        Code = "DATA_CANNOT_BE_NULL",
        Message = "OBROVIK_PROVIDER_INTERNATIONALIZATION_DATA_CANNOT_BE_NULL",
        Type = "Internationalization"
    };

    public readonly ErrorCode LABEL_CANNOT_BE_NULL_EMPTY = new(){
        Code = "LABEL_CANNOT_BE_NULL_EMPTY",
        Message = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LABEL_CANNOT_BE_NULL_EMPTY",
        Type = "Internationalization"
    };

    public readonly ErrorCode LABEL_ALREADY_EXISTS = new(){
        Code = "LABEL_ALREADY_EXISTS",
        Message = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LABEL_ALREADY_EXISTS",
        Type = "Internationalization"
    };

    public readonly ErrorCode LOCALE_OR_I18N_CANNOT_BE_NULL_EMPTY = new(){
        Code = "LOCALE_OR_I18N_CANNOT_BE_NULL_EMPTY",
        Message = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALE_OR_I18N_CANNOT_BE_NULL_EMPTY",
        Type = "Internationalization"
    };

    public readonly ErrorCode LOCALE_CANNOT_BE_NULL = new(){
        Code = "LOCALE_CANNOT_BE_NULL",
        Message = "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALE_CANNOT_BE_NULL",
        Type = "Internationalization"
    };

    public readonly ErrorCode USER_LOCALE_NOT_LOADED = new(){
        Code = "USER_LOCALE_NOT_LOADED",
        Message = "OBROVIK_PROVIDER_INTERNATIONALIZATION_USER_LOCALE_NOT_LOADED",
        Type = "Internationalization"
    };
}
    
public static class InternationalizationErrorCodeExtension
{
    /// <summary>
    /// Shares its name with the success-code and action extensions; the ErrorCodes receiver selects
    /// this one.
    /// </summary>
    public static InternationalizationErrorCodes Internationalization(this ErrorCodes ec)
    {
        return new InternationalizationErrorCodes();
    }
}
