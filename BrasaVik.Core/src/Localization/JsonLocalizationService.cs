using System.Globalization;
using System.Text.Json;
using BrasaVik.Abstractions.Localization;

namespace BrasaVik.Core.Localization;

/// <summary>
/// String tables are embedded JSON files (Strings/&lt;code&gt;.json, key → text). A lookup tries the
/// current language, then English, then returns the key itself.
/// </summary>
public sealed class JsonLocalizationService : ILocalizationService
{
    private const string Fallback = "en";
    private const string Prefix = "BrasaVik.Core.Localization.Strings.";

    /// <summary>
    /// "BrasaVik.Core.Localization.Strings.de.json" → "de": the prefix and the five characters of
    /// ".json" are cut. Codes are sorted ordinally.
    /// </summary>
    private static readonly string[] Codes = typeof(JsonLocalizationService).Assembly.GetManifestResourceNames()
        .Where(n => n.StartsWith(Prefix, StringComparison.Ordinal) && n.EndsWith(".json", StringComparison.Ordinal))
        .Select(n => n[Prefix.Length..^5]).Order(StringComparer.Ordinal).ToArray();

    /// <summary>
    /// Field initializers run before the constructor, so _current starts as the English table.
    /// </summary>
    private readonly Dictionary<string, string> _fallback = Load(Fallback);
    private Dictionary<string, string> _current;

    public JsonLocalizationService() => _current = _fallback;

    public string CurrentLanguage { get; private set; } = Fallback;

    public IReadOnlyList<UiLanguageInfo> AvailableLanguages { get; } = Codes.Select(c =>
    {
        // GetCultureInfo throws for a resource name that is not a valid culture code.
        var culture = CultureInfo.GetCultureInfo(c);
        return new UiLanguageInfo(c, culture.TextInfo.ToTitleCase(culture.NativeName), culture.EnglishName);
    }).ToList();

    public event EventHandler LanguageChanged = delegate { };

    /// <summary>The OS UI language when a table exists for it, otherwise English.</summary>
    public static string DetectOsLanguage()
    {
        var code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return Codes.Contains(code) ? code : Fallback;
    }

    public string GetString(string key) =>
        _current.TryGetValue(key, out var text) || _fallback.TryGetValue(key, out text) ? text : key;

    public string GetString(string key, params object[] args)
    {
        var format = GetString(key);
        // A malformed format or too few arguments returns the unformatted text instead of
        // throwing.
        try { return string.Format(CultureInfo.CurrentCulture, format, args); }
        catch (FormatException) { return format; }
    }

    /// <summary>An unknown code selects English.</summary>
    public void SetLanguage(string languageCode)
    {
        var code = Codes.Contains(languageCode) ? languageCode : Fallback;
        // Selecting the current language is a no-op and raises no event.
        if (code == CurrentLanguage) return;
        _current = code == Fallback ? _fallback : Load(code);
        CurrentLanguage = code;
        LanguageChanged(this, EventArgs.Empty);
    }

    private static Dictionary<string, string> Load(string code)
    {
        using var stream = typeof(JsonLocalizationService).Assembly.GetManifestResourceStream(Prefix + code + ".json");
        // A missing resource yields an empty table, so lookups fall through to English and then to
        // the key.
        return stream is null ? [] : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
    }
}
