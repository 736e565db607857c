using System.Globalization;

namespace BrasaVik.UI.ViewModels;

/// <summary>A language option of the overlay and workspace pickers; <see cref="Auto"/> lets the recogniser decide.</summary>
public sealed record LanguagePickerItem(string Code, string Label, bool IsAuto = false)
{
    public static LanguagePickerItem Auto { get; } = new("auto", "Auto", true);

    public static IReadOnlyDictionary<string, string> KnownLanguages { get; } = new[]
        {
            "af", "ar", "bg", "ca", "cs", "cy", "da", "de", "el", "en", "es", "et", "fa", "fi", "fr", "gl", "he", "hi",
            "hr", "hu", "id", "is", "it", "ja", "kk", "ko", "lt", "lv", "mk", "ms", "nl", "no", "pl", "pt", "ro", "ru",
            "sk", "sl", "sr", "sv", "sw", "ta", "th", "tl", "tr", "uk", "ur", "vi", "zh"
        }.ToDictionary(c => c, c => CultureInfo.GetCultureInfo(c).EnglishName);

    public static LanguagePickerItem FromCode(string code) =>
        new(code, KnownLanguages.TryGetValue(code, out var name) ? name : code);

    public override string ToString() => Label;
}
