/*
 * Collects the internationalization error codes, each an ErrorCode built from a prefixed
 * identifier, its short name and "Internationalization" as the last string. They cover missing
 * data, a missing or duplicate label, a missing locale or i18n value, and a user locale that was
 * not loaded. Each is a readonly field, so it is fixed once the instance exists.
 */
using TalteRex.Abstractions.Core;

namespace TalteRex.Abstractions.Providers.Internationalization;

public class InternationalizationErrorCodes
{
    public readonly ErrorCode DATA_CANNOT_BE_NULL = new ErrorCode(
        "OBROVIK_PROVIDER_INTERNATIONALIZATION_DATA_CANNOT_BE_NULL",
        "DATA_CANNOT_BE_NULL",
        "Internationalization"
    );

    /// <summary>
    /// Covers a label that is null or empty; a duplicate label has its own code below.
    /// </summary>
    public readonly ErrorCode LABEL_CANNOT_BE_NULL_EMPTY = new ErrorCode(
        "OBROVIK_PROVIDER_INTERNATIONALIZATION_LABEL_CANNOT_BE_NULL_EMPTY",
        "LABEL_CANNOT_BE_NULL_EMPTY",
        "Internationalization"
    );

    public readonly ErrorCode LABEL_ALREADY_EXISTS = new ErrorCode(
        "OBROVIK_PROVIDER_INTERNATIONALIZATION_LABEL_ALREADY_EXISTS",
        "LABEL_ALREADY_EXISTS",
        "Internationalization"
    );

    public readonly ErrorCode LOCALE_OR_I18N_CANNOT_BE_NULL_EMPTY = new ErrorCode(
        "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALE_OR_I18N_CANNOT_BE_NULL_EMPTY",
        "LOCALE_OR_I18N_CANNOT_BE_NULL_EMPTY",
        "Internationalization"
    );

    public readonly ErrorCode LOCALE_CANNOT_BE_NULL = new ErrorCode(
        "OBROVIK_PROVIDER_INTERNATIONALIZATION_LOCALE_CANNOT_BE_NULL",
        "LOCALE_CANNOT_BE_NULL",
        "Internationalization"
    );

    public readonly ErrorCode USER_LOCALE_NOT_LOADED = new ErrorCode(
        "OBROVIK_PROVIDER_INTERNATIONALIZATION_USER_LOCALE_NOT_LOADED",
        "USER_LOCALE_NOT_LOADED",
        "Internationalization"
    );
}
