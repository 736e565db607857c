/*
 * Contract for UI translation: look up strings by key, optionally formatted with arguments, and
 * switch language with a change event.
 */
using System.Collections.Generic;

namespace BrasaVik.Abstractions.Localization;

public interface ILocalizationService
{
    string CurrentLanguage { get; }
    IReadOnlyList<UiLanguageInfo> AvailableLanguages { get; }
    string GetString(string key);
    string GetString(string key, params object[] args);
    void SetLanguage(string languageCode);
    event EventHandler LanguageChanged;
}
