using System.Text.RegularExpressions;

namespace BrasaVik.Shared.Sync;

/// <summary>
/// Best-effort secret guard for the personal-context + vocabulary fields
/// that the sync wire shape carries. Scans the free-text fields for
/// patterns that should never be synced.
/// </summary>
public static partial class SyncSecretScanner
{
    public const string PersonalContextField = "personalContext";
    public const string CustomVocabularyField = "customVocabulary";

    [GeneratedRegex(
        @"(api[_-]?key|secret|password|credential|token|bearer|sk-|pk-|whsec_|sk_test_|sk_live_)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex SecretPattern();

    /// <summary>
    /// Whether <paramref name="value"/> contains a known secret-shaped token.
    /// </summary>
    public static bool LooksLikeSecret(string value)
    {
        return !string.IsNullOrEmpty(value) && SecretPattern().IsMatch(value);
    }

    /// <summary>
    /// Field tags (no values) for every value-carrying field in
    /// <paramref name="data"/> that contains secret-shaped content.
    /// Empty when none match.
    /// </summary>
    public static IReadOnlyList<string> FindSecretFields(SyncedSettingsData data)
    {
        var fields = new List<string>();
        if (LooksLikeSecret(data.PersonalContext))
            fields.Add(PersonalContextField);
        foreach (var entry in data.CustomVocabulary)
        {
            if (LooksLikeSecret(entry.Term) || LooksLikeSecret(entry.Replacement))
            {
                fields.Add(CustomVocabularyField);
                break;
            }
        }
        return fields;
    }
}
