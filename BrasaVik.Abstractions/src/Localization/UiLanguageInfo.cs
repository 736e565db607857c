namespace BrasaVik.Abstractions.Localization;

/// <summary>
/// Descriptor for a single UI language the user can pin via the "UI Language"
/// tray submenu.
/// </summary>
public record UiLanguageInfo(string Code, string NativeName, string EnglishName);
