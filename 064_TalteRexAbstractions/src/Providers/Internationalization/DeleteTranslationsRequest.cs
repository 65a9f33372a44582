/*
 * Names an i18n entry and the translation Guids to delete; the list is empty by default.
 */
namespace TalteRex.Abstractions.Providers.Internationalization;
using System;
using System.Collections.Generic;

public class DeleteTranslationsRequest
{
    public Guid I18nId { get; set; }
    public List<Guid> TranslationIds { get; set; } = new();
}
